/*
 * Runs one conversion from command-line arguments and exports it, or opens the Studio window when
 * there are none; the exit code is 0 on success and 1 when any step throws.
 */
using System;
using System.Windows.Forms;

namespace Sid2Cpc {
    static class Program {
        [STAThread] static int Main(string[] args) {
            if (args.Length > 0) {
                try {
                    // Only exactly six arguments with --convert first are accepted; anything else
                    // throws, and the catch below prints it and returns 1.
                    if (args.Length != 6 || args[0]!="--convert")
                        throw new ArgumentException("Usage: SID2CPC.exe --convert input.sid song seconds \"profile\" output.cpr|output.dsk");
                    Conversion.Result result=Conversion.convert(
                        (Path)args[1], int.Parse(args[2]), int.Parse(args[3]), args[4],
                        new Action<string>(s => Console.WriteLine(s)), new Action<int>(_=>{}));
                    // The output extension picks the writer: .cpr or .dsk builds an image (the
                    // flag is true only for .cpr), and any other name goes to exportFiles.
                    if (args[5].EndsWith(".cpr",StringComparison.OrdinalIgnoreCase) || args[5].EndsWith(".dsk",StringComparison.OrdinalIgnoreCase))
                        Exporter.export(result,(Path)args[5],args[5].EndsWith(".cpr",StringComparison.OrdinalIgnoreCase),null,new Action<string>(s=>Console.WriteLine(s)));
                    else Exporter.exportFiles(result,(Path)args[5],new Action<string>(s=>Console.WriteLine(s)));
                    return 0;
                } catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Studio()); return 0; }
    }
}
