/*
 * Renders every tab of the main form off-screen to PNG files as a self-test and turns the result
 * into a process exit code. Run picks the output folder, shows the form far outside the visible
 * desktop, seeds trend data, then selects each tab in turn, lets pending messages run and captures
 * the whole form. It returns 0 when at least one page was saved, 1 when none were, and 2 on any
 * exception.
 */
namespace LANSARIA.Configurator;

/// <summary>
/// 独立于新版 WebView2 前端的原生界面离屏自检。
/// </summary>
internal static class LegacyUiSelfTest
{
    public static int Run(string[] args)
    {
        // args[0] is never read here; a non-blank args[1] overrides the default folder under the
        // application's base directory.
        string outputDirectory = args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1])
            ? args[1]
            : Path.Combine(AppContext.BaseDirectory, "ui-selftest-legacy");
        try
        {
            Directory.CreateDirectory(outputDirectory);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using MainForm form = new();
            form.StartPosition = FormStartPosition.Manual;
            // The form is still shown so its controls exist and are laid out, but the manual
            // position keeps it out of view.
            form.Location = new Point(-4000, -4000);
            form.Show();
            // Lets pending messages run so layout and painting finish before data is seeded and
            // before each capture.
            Application.DoEvents();
            form.SelfTestSeedTrendData();
            Application.DoEvents();
            int index = 0;
            foreach (TabPage page in form.SelfTestTabs())
            {
                form.SelfTestSelectTab(page);
                Application.DoEvents();
                using Bitmap bitmap = new(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                // For example, the third tab, named "x", is saved as legacy-02-x.png.
                string path = Path.Combine(outputDirectory, $"legacy-{index:00}-{page.Name}.png");
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                index++;
            }
            form.Close();
            Console.WriteLine($"原生备用界面离屏渲染完成：{index} 页，目录 {outputDirectory}");
            // A form without tabs produces no images and counts as a failure.
            return index == 0 ? 1 : 0;
        }
        catch (Exception exception)
        {
            Console.WriteLine("原生备用界面离屏渲染失败：" + exception);
            return 2;
        }
    }
}
