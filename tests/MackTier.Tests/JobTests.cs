/*
 * End-to-end tests that copy the built launcher and game into a fresh folder, run the launcher
 * under Mono, and judge it by its exit code and by the lines the game prints to standard output.
 * Layout builds the install folder, Run starts the launcher with a controlled environment and
 * answers its message boxes through xdotool, and ShopUrl pulls the loopback shop address out of
 * the game's output. Tool runs the helper commands (xdotool, chmod, python3) and returns their
 * output. Each test calls Layout only once, because File.Copy will not overwrite the copies an
 * earlier call made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Runs the built MackTier.exe under Mono as stubs/start does: a temporary folder with the launcher,
/// the stand-in game and commerce_server, stubs/bin first on PATH and XDG_DATA_HOME in the
/// temporary folder. One class, so one launcher runs at a time.
/// </summary>
public sealed class JobTests : IDisposable
{
    // xdotool patterns for the captions "Mack Tier — Oficina de testes" and "Mack Tier — Atualizações":
    // Mono writes the window's WM_NAME as mangled Latin-1, so only their ASCII parts are matched.
    const string ShopBox = "^Mack Tier .* Oficina de testes$";
    const string UpdateBox = "^Mack Tier .* Atualiza";
    /// <summary>
    /// The test output folder, which must hold MackTier.exe and MackTierGame.exe, since Layout
    /// copies both from here.
    /// </summary>
    static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Stubs = FindStubs();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder,
    /// which Dispose removes afterwards.
    /// </summary>
    readonly string temporary = Path.Combine(Path.GetTempPath(), "macktier-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A failed delete is swallowed so that cleanup cannot turn a passing test into a failure.
        try { Directory.Delete(temporary, true); } catch { }
    }

    static string FindStubs()
    {
        // Walks upward from the build output, one parent at a time, and stops at the first folder
        // holding stubs/commerce_server; Path.GetDirectoryName returns null past the root, which
        // ends the loop.
        for (string folder = Built; folder != null; folder = Path.GetDirectoryName(folder))
        {
            if (Directory.Exists(Path.Combine(folder, "stubs", "commerce_server"))) return Path.Combine(folder, "stubs");
        }
        throw new DirectoryNotFoundException("stubs");
    }

    static string Tool(string file, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using (Process process = Process.Start(start))
        {
            // Reading all output before waiting keeps a full pipe from blocking the child; the
            // child must then exit within 10 seconds or the test fails.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(10000));
            return output;
        }
    }

    /// <summary>
    /// The install folder: MackTier.exe at its top, the game and commerce_server in place, the top
    /// or a subfolder of it.
    /// </summary>
    string Layout(bool shop = true, string place = "")
    {
        string root = Path.Combine(temporary, "install");
        // With the default empty place, Path.Combine returns root itself, so the game sits beside
        // MackTier.exe; with "build/Windows" it lands two folders down.
        string folder = Path.Combine(root, place);
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(Built, "MackTier.exe"), Path.Combine(root, "MackTier.exe"));
        File.Copy(Path.Combine(Built, "MackTierGame.exe"), Path.Combine(folder, "MackTierGame.exe"));
        if (shop)
        {
            // Only the *.py files are copied, and they go next to the game, not next to the
            // launcher, so shop: false leaves no commerce_server folder at all.
            Directory.CreateDirectory(Path.Combine(folder, "commerce_server"));
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "commerce_server"), "*.py"))
                File.Copy(file, Path.Combine(folder, "commerce_server", Path.GetFileName(file)));
        }
        return root;
    }

    /// <summary>
    /// Runs the launcher and presses Return in every window captioned box until it exits; with no
    /// box, any window leaves it waiting until the time-out fails the test.
    /// </summary>
    int Run(string root, string box, out string output, string arguments = "", string url = null, string token = null)
    {
        // The path is quoted because the temporary folder may contain spaces; arguments are
        // appended unquoted and are quoted by each caller.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "MackTier.exe") + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        // The stubs/bin folder comes first on PATH, so its commands take precedence over the
        // system's for anything the launcher runs by name.
        start.EnvironmentVariables["PATH"] = Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(temporary, "data");
        // Any shop variables inherited from the test runner are cleared, so only url and token
        // passed here reach the launcher and the game.
        start.EnvironmentVariables.Remove("MACK_TIER_SHOP_URL");
        start.EnvironmentVariables.Remove("MACK_TIER_SHOP_TOKEN");
        if (url != null)
        {
            start.EnvironmentVariables["MACK_TIER_SHOP_URL"] = url;
            start.EnvironmentVariables["MACK_TIER_SHOP_TOKEN"] = token;
        }
        using (Process launcher = Process.Start(start))
        {
            // Output is read asynchronously while the loop polls; otherwise a launcher that fills
            // its stdout pipe would never exit.
            Task<string> read = launcher.StandardOutput.ReadToEndAsync();
            Stopwatch clock = Stopwatch.StartNew();
            bool pressed = false;
            while (!launcher.WaitForExit(300))
            {
                // After 60 seconds the launcher is killed and the test fails with the caption it
                // was waiting for.
                if (clock.ElapsedMilliseconds > 60000)
                {
                    launcher.Kill();
                    throw new TimeoutException("the launcher did not exit; box awaited: " + box);
                }
                if (box == null) continue;
                // Every 300 ms, each window whose name matches the box pattern gets a Return key
                // press; xdotool prints one window id per line.
                foreach (string window in Tool("xdotool", "search --name \"" + box + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Tool("xdotool", "key --window " + window + " Return");
                    pressed = true;
                }
            }
            Assert.True(read.Wait(10000));
            output = read.Result;
            // A box that was expected but never appeared fails here, so a test that passes a
            // caption also proves the window was shown.
            Assert.Equal(box != null, pressed);
            return launcher.ExitCode;
        }
    }

    static string ShopUrl(string output)
    {
        Match match = Regex.Match(output, @"MackTierGame: shop (http://127\.0\.0\.1:[0-9]+)\r?\n");
        Assert.True(match.Success, output);
        return match.Groups[1].Value;
    }

    [Fact]
    public void PlaysWithTheLocalTestShop()
    {
        string output;
        Assert.Equal(0, Run(Layout(), null, out output));
        string url = ShopUrl(output);
        Assert.Contains("MackTierGame: token set", output);
        // After a normal run no ready-*.json file may remain in the data folder; GetFiles also
        // throws if that folder was never created.
        Assert.Empty(Directory.GetFiles(Path.Combine(temporary, "data", "MackTierCommerceDemo"), "ready-*.json"));
        // Connecting to the shop's port must now be refused, meaning the launcher stopped its
        // local shop before exiting.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", new Uri(url).Port).Close());
    }

    [Fact]
    public void UsesAnExternalShopOnlyWhenItsWalletChecksOut()
    {
        string root = Layout();
        string database = Path.Combine(temporary, "external.sqlite3");
        string ready = Path.Combine(temporary, "external-ready.json");
        byte[] secret = new byte[32];
        new Random().NextBytes(secret);
        string token = Convert.ToBase64String(secret);
        // Port 0 lets the system choose a free port, which the server reports through the ready
        // file; the working directory is stubs so python can import commerce_server.
        ProcessStartInfo start = new ProcessStartInfo("python3", "-m commerce_server.server --port 0 --database \"" +
            database + "\" --ready-file \"" + ready + "\" --session-seconds 3600")
        {
            UseShellExecute = false, WorkingDirectory = Stubs
        };
        // The same random 32-byte token goes to the server here and to the launcher in Run, so the
        // launcher can present it to this external shop.
        start.EnvironmentVariables["MACK_TIER_SHOP_TOKEN"] = token;
        using (Process server = Process.Start(start))
        {
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Polls every 100 ms for the ready file and fails if it has not appeared within 10
                // seconds.
                while (!File.Exists(ready)) { Assert.True(clock.ElapsedMilliseconds < 10000); Thread.Sleep(100); }
                // Takes the port from the ready file's JSON text, which must contain "port":
                // followed by a space and digits.
                string url = "http://127.0.0.1:" + Regex.Match(File.ReadAllText(ready), @"""port"": ([0-9]+)").Groups[1].Value;
                string output;
                Assert.Equal(0, Run(root, null, out output, "", url, token));
                Assert.Equal(url, ShopUrl(output));
                // Changes the bomb row of the wallet table directly in the server's SQLite file
                // between the two runs.
                Tool("python3", "-c \"import sqlite3, sys; c = sqlite3.connect(sys.argv[1]); " +
                    "c.execute('UPDATE wallet SET inventory = owned + 1 WHERE item = ?', ('bomb',)); c.commit()\" \"" + database + "\"");
                Assert.Equal(0, Run(root, null, out output, "", url, token));
                // After the change the game gets another address, so the launcher no longer used
                // the external shop and started its own.
                Assert.NotEqual(url, ShopUrl(output));
            }
            finally { server.Kill(); }
        }
    }

    [Fact]
    public void PlaysWithoutTheShopWhenItCannotStart()
    {
        string output;
        // With no commerce_server folder the launcher shows the shop box, and after Return it
        // still runs the game with neither variable set, exiting 0.
        Assert.Equal(0, Run(Layout(shop: false), ShopBox, out output));
        Assert.Contains("MackTierGame: no shop address", output);
        Assert.Contains("MackTierGame: no token", output);
    }

    [Fact]
    public void RefusesWithoutAGameOrAfterAFailedOneAndFindsThePackagedLayout()
    {
        string output;
        string packaged = Path.Combine("build", "Windows");
        string root = Layout(place: packaged);
        // A game alone under build/Windows is refused: exit code 2, a shop box, and no line from
        // the game.
        Assert.Equal(2, Run(root, ShopBox, out output));
        Assert.DoesNotContain("MackTierGame", output);
        // Once data.win and options.ini sit beside it, the same packaged game is found and run
        // with a local shop.
        File.WriteAllText(Path.Combine(root, packaged, "data.win"), "");
        File.WriteAllText(Path.Combine(root, packaged, "options.ini"), "");
        Assert.Equal(0, Run(root, null, out output));
        ShopUrl(output);
        // A shell script that exits 3 now occupies MackTierGame.exe at the top; after this game
        // fails, the launcher returns 2 and shows the shop box again.
        File.WriteAllText(Path.Combine(root, "MackTierGame.exe"), "#!/bin/sh\nexit 3\n");
        Tool("chmod", "+x \"" + Path.Combine(root, "MackTierGame.exe") + "\"");
        Assert.Equal(2, Run(root, ShopBox, out output));
    }

    [Fact]
    public void EndsUpdateAndOtherArgumentsWithoutPlaying()
    {
        string output;
        string root = Layout();
        // Both update options show the update box and exit 0 without starting the game.
        Assert.Equal(0, Run(root, UpdateBox, out output, "--check-updates"));
        Assert.DoesNotContain("MackTierGame", output);
        Assert.Equal(0, Run(root, UpdateBox, out output, "--update-access"));
        // The handoff file named here is never created, and the launcher returns 2.
        Assert.Equal(2, Run(root, UpdateBox, out output, "--apply-update \"" + Path.Combine(temporary, "handoff.json") + "\""));
        // With no box given, an unknown option must end with exit code 2 and no window at all,
        // since any window would stall until the time-out.
        Assert.Equal(2, Run(root, null, out output, "--play"));
        Assert.DoesNotContain("MackTierGame", output);
    }
}
