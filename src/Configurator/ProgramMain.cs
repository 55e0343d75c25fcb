/*
 * The start. args[0] names the mode; the command-line modes run in CliTools and return their exit
 * codes.
 */
namespace LANSARIA.Configurator;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var mode = args.Length > 0 ? args[0] : "";
        switch (mode)
        {
            case "--factory-reset":
                return CliTools.RunFactoryReset(args);
            case "--action":
                return CliTools.RunAction(args);
            case "--set-params":
                return CliTools.RunSetParams(args);
            case "--legacy-ui":
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            case "--legacy-ui-selftest":
                return LegacyUiSelfTest.Run(args);
            default:
                Console.WriteLine("用法：--factory-reset | --action | --set-params（各模式不带参数时打印其用法）");
                return 2;
        }
    }
}
