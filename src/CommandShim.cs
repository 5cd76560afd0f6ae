/*
 * Launches a bundled Node.js runtime on a JS entry script under an install root, passing the
 * caller's arguments and an environment prepared for bundled tools. Main takes the root as the
 * parent of the executable's folder and has CreateInfo build the start info, which throws if the
 * runtime or script is missing. It then waits for the child and returns its exit code. After the
 * child exits, RememberVersion copies the package version into a text file through a temp-file
 * swap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CodexEnvironment {
  public static class CommandShim {
    public static string Quote(string value) {
      // Escapes for Windows argument parsing: backslashes before a quote are doubled and the quote
      // escaped, and trailing backslashes are doubled so they can't escape the closing quote.
      // Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
      return "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", @"$1$1") + "\"";
    }
    public static ProcessStartInfo CreateInfo(string root, string[] args) {
      root = Path.GetFullPath(root);
      string runtime = Path.Combine(root, "runtime", "node");
      string[] nodes = Directory.Exists(runtime) ? Directory.GetFiles(runtime, "node.exe", SearchOption.AllDirectories) : new string[0];
      string js = Path.Combine(root, "codex", "node_modules", "@openai", "codex", "bin", "codex.js");
      // Exactly one node.exe must be found; zero or several copies both throw.
      if (nodes.Length != 1 || !File.Exists(js)) {
        throw new FileNotFoundException("CODEX_RUNTIME_MISSING: Codex environment setup must be completed or repaired.");
      }
      var all = new List<string> { Quote(js) };
      foreach (string argument in args) all.Add(Quote(argument));
      var info = new ProcessStartInfo(nodes[0], string.Join(" ", all)) {
        UseShellExecute = false,
        WorkingDirectory = Environment.CurrentDirectory
      };
      // Bundled directories come first so they win over the inherited PATH, which is appended
      // last.
      var pathParts = new List<string> { Path.Combine(root, "bin"), Path.Combine(root, "venv", "Scripts"), Path.Combine(root, "runtime", "uv"), Path.Combine(root, "runtime", "jq"), Path.GetDirectoryName(nodes[0]), Path.Combine(root, "runtime", "git", "cmd"), Path.Combine(root, "tools", "node_modules", ".bin") };
      string rg = Path.Combine(root, "runtime", "rg");
      if (Directory.Exists(rg)) {
        foreach (string candidate in Directory.GetFiles(rg, "rg.exe", SearchOption.AllDirectories)) pathParts.Add(Path.GetDirectoryName(candidate));
      }
      pathParts.Add(info.EnvironmentVariables["PATH"] ?? "");
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var ordered = new List<string>();
      // Duplicates are matched on a trimmed, unquoted, case-insensitive form without trailing
      // slash, but the raw token is kept. Example: "C:\x\" after C:\x is dropped, so the first,
      // bundled entry stays ahead.
      foreach (string item in pathParts) foreach (string token in item.Split(';')) if (!string.IsNullOrWhiteSpace(token) && seen.Add(token.Trim().Trim('"').TrimEnd('\\', '/'))) ordered.Add(token);
      info.EnvironmentVariables["PATH"] = string.Join(";", ordered);
      info.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = Path.Combine(root, "browsers");
      info.EnvironmentVariables["UV_PYTHON_INSTALL_DIR"] = Path.Combine(root, "runtime", "python");
      info.EnvironmentVariables["UV_CACHE_DIR"] = Path.Combine(root, "cache", "uv");
      info.EnvironmentVariables["npm_config_cache"] = Path.Combine(root, "cache", "npm");
      info.EnvironmentVariables["npm_config_prefix"] = Path.Combine(root, "codex");
      info.EnvironmentVariables["UV_NO_PROGRESS"] = "1";
      info.EnvironmentVariables["PYTHONUTF8"] = "1";
      info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
      info.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
      // Removes inherited settings that could redirect Python or Node module loading away from the
      // bundled runtimes.
      foreach (string name in new[] { "PYTHONHOME", "PYTHONPATH", "PYTHONOPTIMIZE", "NODE_OPTIONS", "NODE_PATH" }) info.EnvironmentVariables.Remove(name);
      // TESSDATA_PREFIX is set only when the Japanese data file is present.
      if (File.Exists(Path.Combine(root, "tessdata", "jpn.traineddata"))) info.EnvironmentVariables["TESSDATA_PREFIX"] = Path.Combine(root, "tessdata");
      return info;
    }
    public static int Main(string[] args) {
      try {
        // Assumes the executable sits one folder below the root, such as root\bin.
        string root = Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
        ProcessStartInfo info = CreateInfo(root, args);
        // Cancelling the event keeps this process alive on Ctrl+C so it can still wait for the
        // child and return its exit code.
        Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; };
        using (Process process = Process.Start(info)) {
          process.WaitForExit();
          // Runs whatever the child's exit code; its I/O failures are swallowed and can't change
          // the returned code.
          RememberVersion(root);
          return process.ExitCode;
        }
      } catch (Exception ex) {
        // Any failure reports only the message and exits with 1.
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }

    // Remember the installed package version. Failure here MUST NOT fail a
    // real Codex session.
    public static void RememberVersion(string root) {
      string temp = null;
      try {
        string package = Path.Combine(root, "codex", "node_modules", "@openai", "codex", "package.json");
        // Takes the first version field of the form x.y.z with optional pre-release and build
        // suffixes; no match leaves the file untouched.
        Match match = Regex.Match(File.ReadAllText(package), "\"version\"\\s*:\\s*\"([0-9]+\\.[0-9]+\\.[0-9]+(?:-[0-9A-Za-z.-]+)?(?:\\+[0-9A-Za-z.-]+)?)\"");
        if (!match.Success) return;
        string target = Path.Combine(root, "codex-last-version.txt");
        // A unique temp name beside the target keeps the rename on one volume and avoids clashes
        // between concurrent runs.
        temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, match.Groups[1].Value); // no BOM; single line
        // File.Replace needs an existing target, so a first write uses Move instead.
        if (File.Exists(target)) File.Replace(temp, target, null);
        else File.Move(temp, target);
      } catch (IOException) { } catch (UnauthorizedAccessException) { } finally {
        // A temp file left by a failed write or replace is removed; removing it must not fail either.
        try { if (temp != null) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
    }
  }
}
