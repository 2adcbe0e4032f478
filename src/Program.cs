/*
 * Command-line entry point that finds a firmware image and applies up to three edits to it through
 * ViperErofsApi: a build.prop signature, hosts rules and removal of listed APKs. The first
 * argument is either the image file itself or a directory that is searched for one. The steps run
 * in a fixed order against the same image, and a failed step does not stop the ones after it. The
 * exit code reports whether every attempted step succeeded.
 */
using System;
using System.IO;
using System.Linq;
using Viper.EROFS;

namespace ViperErofsCli
{
    class Program
    {
        /// <summary>
        /// Returns 0 when help is shown or every attempted step succeeds, 1 when no image is found,
        /// and 2 when any step fails or returns null.
        /// </summary>
        static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // A help flag is recognised only as the first argument; anywhere else the option loop
            // ignores it.
            if (args.Length == 0 || args[0] == "--help" || args[0] == "-h")
            {
                Console.WriteLine("Viper EROFS / Super CLI Patcher");
                Console.WriteLine("Uso: viper_patcher_cli.exe <archivo_o_directorio> [--sig <texto>] [--hosts <archivo>] [--apks <archivo>]");
                return 0;
            }

            string target = args[0];
            string superTarget = null;

            if (File.Exists(target))
            {
                superTarget = target;
            }
            else if (Directory.Exists(target))
            {
                // Matching uses Contains on the full path, so a folder whose name holds
                // "sparsechunk.0" also matches. Any "sparsechunk.0" path is preferred over
                // "sparsechunk.1", which is preferred over a file named exactly super.img.
                var files = Directory.GetFiles(target, "*", SearchOption.AllDirectories);
                superTarget = files.FirstOrDefault(f => f.Contains("sparsechunk.0", StringComparison.OrdinalIgnoreCase)) ??
                              files.FirstOrDefault(f => f.Contains("sparsechunk.1", StringComparison.OrdinalIgnoreCase)) ??
                              files.FirstOrDefault(f => Path.GetFileName(f).Equals("super.img", StringComparison.OrdinalIgnoreCase));
            }

            // A null superTarget here means the directory search matched nothing.
            if (superTarget == null || !File.Exists(superTarget))
            {
                Console.Error.WriteLine("[ERROR] No se encontró super.img o sparsechunk en: " + target);
                return 1;
            }

            Console.WriteLine("[INFO] Imagen objetivo detectada: " + Path.GetFileName(superTarget));

            // An empty value given with --sig skips the build.prop step entirely.
            string signature = "ViperRom By Kestrel";
            string hostsFile = null;
            string apksFile = null;

            // Options start at index 1 because args[0] is the target. A flag takes the next
            // argument only if one exists. Unknown arguments and trailing flags are skipped
            // silently, and a repeated flag keeps its last value.
            for (int i = 1; i < args.Length; i++)
            {
                if ((args[i] == "--sig" || args[i] == "--signature") && i + 1 < args.Length)
                {
                    signature = args[++i];
                }
                else if (args[i] == "--hosts" && i + 1 < args.Length)
                {
                    hostsFile = args[++i];
                }
                else if (args[i] == "--apks" && i + 1 < args.Length)
                {
                    apksFile = args[++i];
                }
            }

            // Any step whose result is null or unsuccessful clears this flag, and it stays
            // cleared.
            bool ok = true;

            // 1. Firmar build.prop
            if (!string.IsNullOrEmpty(signature))
            {
                Console.WriteLine($"[*] Parcheando build.prop con firma: '{signature}'...");
                var result = ViperErofsApi.PatchBuild(superTarget, signature);
                if (result != null && result.Success)
                {
                    Console.WriteLine("[OK] build.prop firmado exitosamente.");
                }
                else
                {
                    Console.WriteLine("[WARN] build.prop: " + (result?.Error ?? "No modificado"));
                    ok = false;
                }
            }

            // 2. Hosts
            if (!string.IsNullOrEmpty(hostsFile) && File.Exists(hostsFile))
            {
                Console.WriteLine($"[*] Aplicando reglas hosts desde: {hostsFile}...");
                var result = ViperErofsApi.PatchHosts(superTarget, hostsFile);
                if (result != null && result.Success)
                {
                    Console.WriteLine("[OK] Hosts parcheado exitosamente.");
                }
                else
                {
                    Console.WriteLine("[WARN] Hosts: " + (result?.Error ?? "No modificado"));
                    ok = false;
                }
            }

            // 3. Bloatware APKs
            if (!string.IsNullOrEmpty(apksFile) && File.Exists(apksFile))
            {
                Console.WriteLine($"[*] Purgando aplicaciones bloatware desde: {apksFile}...");
                var result = ViperErofsApi.RemoveApks(superTarget, apksFile);
                if (result != null && result.Success)
                {
                    Console.WriteLine("[OK] Bloatware purgado exitosamente.");
                }
                else
                {
                    Console.WriteLine("[WARN] APKs: " + (result?.Error ?? "No modificado"));
                    ok = false;
                }
            }

            if (ok)
            {
                Console.WriteLine("[SUCCESS] Parcheo de firmware completado con éxito.");
            }
            else
            {
                Console.WriteLine("[WARN] Parcheo completado con advertencias.");
            }

            // Warnings raise no exception, so this exit code is the only machine-readable sign of
            // failure.
            return ok ? 0 : 2;
        }
    }
}
