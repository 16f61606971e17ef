/*
 * The entry point. "--summary [days]" prints the headless summary to standard output and exits;
 * anything else starts the tray app. The tray start lives in its own method so that the summary
 * path touches no WPF or WinForms type and runs where the Windows desktop runtime is absent.
 */
using System.Runtime.CompilerServices;
using BrivoRo.Core;

namespace BrivoRo;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--summary")
        {
            var days = args.Length > 1 && int.TryParse(args[1], out var d) ? d : AppSettings.Load().LookbackDays;
            Console.Out.Write(SummaryWriter.BuildFromScan(days));
            return;
        }
        RunTray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunTray() => new Ui.App().Run();
}
