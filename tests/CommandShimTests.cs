/*
 * Tests a launcher that finds a bundled Node runtime and the Codex package under a root folder,
 * then starts the package script. Layout builds a throwaway root with symlinked node executables
 * and a probe script, and Run copies the built launcher into that root's bin folder and runs it
 * through dotnet. Other tests call the launcher's static helpers directly against the same kind of
 * root. A test that changes PATH or other process variables restores them afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace CodexEnvironment.Tests {
  // One class, so that a PATH one test sets never meets another test's process start.
  public class CommandShimTests {
    static string Package(string root) => Path.Combine(root, "codex", "node_modules", "@openai", "codex");
    static string Layout(int nodes = 1, bool js = true) {
      string root = Directory.CreateTempSubdirectory().FullName;
      // Splitting on ':' reads a Unix PATH, so the symlinks point to a real node binary even
      // though they are named node.exe.
      string node = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists);
      for (int i = 0; i < nodes; i++) {
        Directory.CreateDirectory(Path.Combine(root, "runtime", "node", "v" + i));
        // Each of the nodes folders gets its own node.exe, so a count of 0 or 2 gives the launcher
        // no single runtime to pick.
        File.CreateSymbolicLink(Path.Combine(root, "runtime", "node", "v" + i, "node.exe"), node);
      }
      Directory.CreateDirectory(Path.Combine(Package(root), "bin"));
      // The probe prints its arguments and the PATH it was given as JSON, then exits with its
      // first argument as a number, so "7" yields exit code 7.
      if (js) File.WriteAllText(Path.Combine(Package(root), "bin", "codex.js"), "console.log(JSON.stringify([process.argv.slice(2), process.env.PATH]));\nprocess.exit(+process.argv[2]);\n");
      return root;
    }
    static Process Run(string root, params string[] args) {
      Directory.CreateDirectory(Path.Combine(root, "bin"));
      // Copying every CommandShim.* file brings the launcher's companion files along, and bin
      // under root is the folder the tests expect first on the child's PATH.
      foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "CommandShim.*")) File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
      var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
      foreach (string arg in args.Prepend(Path.Combine(root, "bin", "CommandShim.dll"))) info.ArgumentList.Add(arg);
      Process process = Process.Start(info);
      process.WaitForExit();
      return process;
    }

    [Fact]
    public void LaunchPassesArgumentsAndReturnsExitCodeThenRemembersVersion() {
      string root = Layout();
      File.WriteAllText(Path.Combine(Package(root), "package.json"), "{ \"version\": \"1.2.3-beta.1\" }");
      // These arguments cover spaces, embedded quotes, backslashes before a quote, a trailing
      // backslash and an empty string, so each one must survive quoting intact.
      string[] args = { "7", "two words", "say \"hi\"", "a\\\"b", "trailing\\", "" };
      Process process = Run(root, args);
      JsonElement output = JsonDocument.Parse(process.StandardOutput.ReadToEnd()).RootElement;
      Assert.Equal(args, output[0].EnumerateArray().Select(e => e.GetString()));
      Assert.Equal(7, process.ExitCode);
      // The child PATH is joined with ';', so its first entry is read by splitting on that.
      Assert.Equal(Path.Combine(root, "bin"), output[1].GetString().Split(';')[0]);
      Assert.Equal("1.2.3-beta.1", File.ReadAllText(Path.Combine(root, "codex-last-version.txt")));
    }

    [Fact]
    public void BrokenSetupIsReportedAsRuntimeMissing() {
      Process process = Run(Layout(nodes: 0), "--version");
      Assert.StartsWith("CODEX_RUNTIME_MISSING:", process.StandardError.ReadToEnd());
      Assert.Equal(1, process.ExitCode);
      // Two node versions and a missing codex.js both make CreateInfo throw, with the same prefix
      // that the exe reports on stderr.
      foreach (string root in new[] { Layout(nodes: 2), Layout(js: false) }) {
        Assert.StartsWith("CODEX_RUNTIME_MISSING:", Assert.Throws<FileNotFoundException>(() => CommandShim.CreateInfo(root, new string[0])).Message);
      }
    }

    [Fact]
    public void ChildEnvironmentPutsBundledFoldersFirstAndClearsInterpreterSettings() {
      string root = Layout(), bin = Path.Combine(root, "bin");
      string[] names = { "PATH", "PYTHONPATH", "NODE_OPTIONS" };
      string[] saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
      Directory.CreateDirectory(Path.Combine(root, "runtime", "rg", "x"));
      File.WriteAllText(Path.Combine(root, "runtime", "rg", "x", "rg.exe"), "");
      try {
        Environment.SetEnvironmentVariable("PATH", bin.ToUpperInvariant() + ";" + bin + "/;  ;;\"" + bin + "\";/Keep;/KEEP/");
        Environment.SetEnvironmentVariable("PYTHONPATH", "x");
        Environment.SetEnvironmentVariable("NODE_OPTIONS", "x");
        ProcessStartInfo info = CommandShim.CreateInfo(root, new string[0]);
        var expected = new[] { "bin", "venv/Scripts", "runtime/uv", "runtime/jq", "runtime/node/v0", "runtime/git/cmd", "tools/node_modules/.bin", "runtime/rg/x" }.Select(p => Path.Combine(root, p)).Append("/Keep");
        Assert.Equal(string.Join(";", expected), info.EnvironmentVariables["PATH"]);
        Assert.False(info.EnvironmentVariables.ContainsKey("PYTHONPATH") || info.EnvironmentVariables.ContainsKey("NODE_OPTIONS"));
        Assert.False(info.EnvironmentVariables.ContainsKey("TESSDATA_PREFIX"));
        // TESSDATA_PREFIX stays unset until tessdata holds a .traineddata file.
        Directory.CreateDirectory(Path.Combine(root, "tessdata"));
        File.WriteAllText(Path.Combine(root, "tessdata", "jpn.traineddata"), "");
        Assert.Equal(Path.Combine(root, "tessdata"), CommandShim.CreateInfo(root, new string[0]).EnvironmentVariables["TESSDATA_PREFIX"]);
      } finally {
        for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
      }
    }

    /// <summary>
    /// Backslashes before a quote or before the closing quote are doubled, and the quote itself is
    /// escaped. So a\"b becomes "a\\\"b" and a\\ becomes "a\\\\".
    /// </summary>
    [Theory]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("a\\\\", "\"a\\\\\\\\\"")]
    [InlineData("word", "\"word\"")]
    public void QuoteEscapesForTheWindowsCommandLine(string value, string quoted) {
      Assert.Equal(quoted, CommandShim.Quote(value));
    }

    [Fact]
    public void RememberVersionWritesOnlyAWellFormedVersion() {
      string root = Layout(), package = Path.Combine(Package(root), "package.json"), target = Path.Combine(root, "codex-last-version.txt");
      // First with no package.json and then with the two-part "1.2", no file is written. Once a
      // valid version is found, it replaces the old content.
      CommandShim.RememberVersion(root);
      File.WriteAllText(package, "{ \"version\": \"1.2\" }");
      CommandShim.RememberVersion(root);
      Assert.False(File.Exists(target));
      File.WriteAllText(target, "0.0.1");
      File.WriteAllText(package, "{ \"version\": \"2.0.0\" }");
      CommandShim.RememberVersion(root);
      Assert.Equal("2.0.0", File.ReadAllText(target));
    }
  }
}
