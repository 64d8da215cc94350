/*
 * Starts the game, optionally with a local sandbox shop service whose address and bearer token
 * reach the game through environment variables. Main handles update-related arguments, takes a
 * per-installation mutex, and then tries to reuse a shop already described by the environment.
 * Otherwise it starts a Python server that writes a ready file, reads the port from that file, and
 * checks the wallet endpoint before launching the game. If any shop step fails, the game still
 * runs without shop variables. The finally block always stops the server, deletes the ready file
 * and releases the mutex, so the order of these steps matters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Launcher
{
    /// <summary>
    /// Names of environment variables. They are stripped from every child process, and only the
    /// server and the game get values set.
    /// </summary>
    const string ShopToken = "MACK_TIER_SHOP_TOKEN";
    const string ShopUrl = "MACK_TIER_SHOP_URL";
    const string ShopOpen = "MACK_TIER_SHOP_OPEN";
    /// <summary>
    /// A 32-byte secret in Base64 is 44 characters, which falls inside the 43–128 range this
    /// pattern allows.
    /// </summary>
    static readonly Regex TokenPattern = new Regex(@"\A[A-Za-z0-9_+/=\-]{43,128}\z");
    /// <summary>
    /// Accepts only loopback HTTP with a port of 1–5 digits and no leading zero. The numeric range
    /// is checked separately in ValidUrl, because a value such as 99999 still matches.
    /// </summary>
    static readonly Regex UrlPattern = new Regex(@"\Ahttp://127\.0\.0\.1:([1-9][0-9]{0,4})\z");

    /// <summary>
    /// Carries a message meant for the user. The catch blocks show it as written, while any other
    /// exception gets a generic message.
    /// </summary>
    private sealed class UserError : Exception
    {
        public UserError(string message) : base(message) { }
    }

    [STAThread]
    static int Main(string[] arguments)
    {
        Application.EnableVisualStyles();
        // Update application returns before the mutex is taken and before the game path is
        // resolved.
        if (arguments.Length == 2 && arguments[0] == "--apply-update") return UpdateClient.Apply(arguments[1]);
        bool check = arguments.Length == 1 && arguments[0] == "--check-updates";
        bool access = arguments.Length == 1 && arguments[0] == "--update-access";
        // Any unrecognised argument list exits with code 2 and does nothing else.
        if (arguments.Length > 0 && !check && !access) return 2;
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string game = Path.Combine(root, "MackTierGame.exe");
        if (!File.Exists(game))
        {
            string packaged = Path.Combine(root, "build", "Windows");
            string packagedGame = Path.Combine(packaged, "MackTierGame.exe");
            if (File.Exists(packagedGame) && File.Exists(Path.Combine(packaged, "data.win")) && File.Exists(Path.Combine(packaged, "options.ini")))
            {
                root = packaged;
                game = packagedGame;
            }
        }
        Process server = null;
        string readyFile = null;
        string token = null;
        Mutex lifetime = null;
        bool owned = false;
        int launchCode;
        try
        {
        // Thrown inside the try so the outer UserError handler shows it and returns 2.
        if (!File.Exists(game))
        {
            throw new UserError("O jogo não foi encontrado. Extrai todos os ficheiros do pacote para a mesma pasta e abre MackTier.exe.");
        }
            // A zero timeout makes this a non-blocking probe. An abandoned mutex is treated as
            // acquired, so a crashed earlier run does not lock the installation out.
            lifetime = new Mutex(false, UpdateClient.LockName(root));
            try { owned = lifetime.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            // The return still passes through finally, which disposes the mutex but does not
            // release it because owned is false.
            if (!owned) { MessageBox.Show("O Mack Tier já está aberto ou a ser atualizado nesta instalação.", "Mack Tier"); return 0; }
            if (access) { UpdateClient.ConfigureAccess(); return 0; }
            // In check mode this returns 0 whatever CheckBeforeLaunch reports, so the game never
            // starts.
            if (UpdateClient.CheckBeforeLaunch(root, check) || check) return 0;
        string externalUrl = Environment.GetEnvironmentVariable(ShopUrl);
        string externalToken = Environment.GetEnvironmentVariable(ShopToken);
        // A shop described by the environment is reused only if both values are well formed and
        // its wallet validates. If validation fails, control quietly falls through to starting a
        // local server.
        if (ValidUrl(externalUrl) && ValidToken(externalToken))
        {
            bool externalOk = false;
            try { ValidateWallet(externalUrl, externalToken); externalOk = true; }
            catch (UserError) { }
            if (externalOk) return RunGame(game, root, externalUrl, externalToken);
        }
        string url = null;
        try
        {
            string python = SelectPython(root);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (String.IsNullOrEmpty(local))
                throw new UserError("Não foi possível encontrar a pasta local de dados para a oficina de testes.");
            string demoDirectory = Path.Combine(local, "MackTierCommerceDemo");
            Directory.CreateDirectory(demoDirectory);
            // A fresh GUID per launch keeps concurrent or stale ready files from being mistaken
            // for this server's file.
            readyFile = Path.Combine(demoDirectory, "ready-" + Guid.NewGuid().ToString("N") + ".json");
            string database = Path.Combine(demoDirectory, "sandbox.sqlite3");
            // The token exists only in memory and in the server's environment. The byte array is
            // cleared once the Base64 string has been made.
            byte[] secret = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            token = Convert.ToBase64String(secret);
            Array.Clear(secret, 0, secret.Length);
            // Port 0 lets the server choose a port, which is learned only from the ready file.
            ProcessStartInfo startInfo = HiddenStart(
                python, root, "-m", "commerce_server.server", "--port", "0",
                "--database", database, "--ready-file", readyFile, "--session-seconds", "3600");
            // Inherited shop variables are removed so the server cannot pick up an external
            // address, and it receives only the new token.
            startInfo.EnvironmentVariables.Remove(ShopUrl);
            startInfo.EnvironmentVariables.Remove(ShopOpen);
            startInfo.EnvironmentVariables[ShopToken] = token;
            server = Process.Start(startInfo);
            if (server == null) throw new UserError("Não foi possível iniciar a oficina local de testes.");
            Stopwatch wait = Stopwatch.StartNew();
            // Polls every 100 ms and gives up if the server exits or 10 seconds pass without the
            // file appearing.
            while (!File.Exists(readyFile))
            {
                if (server.HasExited || wait.ElapsedMilliseconds > 10000)
                    throw new UserError("A oficina local de testes não conseguiu iniciar. Extrai novamente o pacote completo para a mesma pasta.");
                Thread.Sleep(100);
            }
            url = ReadReady(readyFile);
            // Checked again after reading, because the server could have written the file and then
            // died.
            if (server.HasExited) throw new UserError("A oficina local de testes terminou antes de ficar disponível.");
            ValidateWallet(url, token);
        }
        catch (UserError error)
        {
            StopService(ref server);
            url = null;
            token = null;
            MessageBox.Show(error.Message +
                "\n\nPodes continuar a jogar a campanha. As compras de teste ficam indisponíveis nesta sessão.",
                "Mack Tier — Oficina de testes",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception)
        {
            StopService(ref server);
            url = null;
            token = null;
            MessageBox.Show("A oficina local de testes não conseguiu ligar. Podes continuar a jogar a campanha. " +
                "Extrai novamente o pacote completo para recuperar as compras de teste.",
                "Mack Tier — Oficina de testes",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
            // A UserError from RunGame, such as a non-zero game exit, reaches the outer handler
            // and gives code 2.
            launchCode = RunGame(game, root, url, token);
        }
        catch (UserError error)
        {
            MessageBox.Show(error.Message,
                "Mack Tier — Oficina de testes",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            launchCode = 2;
        }
        catch (Exception)
        {
            MessageBox.Show("Não foi possível abrir a oficina local de testes. Extrai o pacote completo para uma pasta onde possas guardar ficheiros e volta a abrir MackTier.exe.",
                "Mack Tier — Oficina de testes",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            launchCode = 2;
        }
        finally
        {
            // Runs on every path, including the early returns, so no server process or ready file
            // outlives the launcher.
            StopService(ref server);
            token = null;
            if (readyFile != null)
            {
                try { if (File.Exists(readyFile)) File.Delete(readyFile); }
                catch { }
            }
            if (lifetime != null)
            {
                // Release is called only when WaitOne succeeded, because releasing a mutex this
                // thread does not own would throw.
                if (owned) lifetime.ReleaseMutex();
                lifetime.Dispose();
            }
        }
        return launchCode;
    }

    /// <summary>
    /// Kills the server if it is still running, waits up to 5 seconds, ignores failures, then
    /// disposes it and nulls the caller's variable so later calls do nothing.
    /// </summary>
    private static void StopService(ref Process server)
    {
        if (server == null) return;
        try
        {
            if (!server.HasExited) { server.Kill(); server.WaitForExit(5000); }
        }
        catch { }
        server.Dispose();
        server = null;
    }

    /// <summary>
    /// If either the embedded runtime folder or shop.zip exists, both python.exe and shop.zip are
    /// required. Otherwise the source tree must contain commerce_server/server.py, and a Python
    /// 3.10 or newer must be found on PATH.
    /// </summary>
    private static string SelectPython(string root)
    {
        string embedded = Path.Combine(root, "runtime", "python");
        string embeddedPython = Path.Combine(embedded, "python.exe");
        string embeddedPackage = Path.Combine(root, "runtime", "shop.zip");
        if (Directory.Exists(embedded) || File.Exists(embeddedPackage))
        {
            if (!File.Exists(embeddedPython) || !File.Exists(embeddedPackage))
                throw new UserError("Faltam ficheiros da oficina de testes. Extrai novamente o pacote completo para a mesma pasta.");
            return embeddedPython;
        }
        if (!File.Exists(Path.Combine(root, "commerce_server", "server.py")))
            throw new UserError("Faltam ficheiros da oficina de testes. Extrai novamente o pacote completo para a mesma pasta.");
        string python = FindPython();
        if (python == null)
        {
            throw new UserError("Esta versão de desenvolvimento precisa de Python 3.10 ou superior para testar compras.");
        }
        return python;
    }

    private static bool ValidToken(string token)
    {
        return token != null && TokenPattern.IsMatch(token);
    }

    /// <summary>
    /// The regex limits the port to digits, and TryParse with NumberStyles.None then enforces
    /// 1–65535.
    /// </summary>
    private static bool ValidUrl(string url)
    {
        if (url == null) return false;
        Match match = UrlPattern.Match(url);
        int port;
        return match.Success && Int32.TryParse(match.Groups[1].Value, NumberStyles.None,
            CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535;
    }

    /// <summary>
    /// Quotes one argument using the Windows command-line rules. Backslashes before a quote, and at
    /// the end, are doubled. For example, a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder text = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in value)
        {
            if (character == '\\') backslashes++;
            else if (character == '"')
            {
                text.Append('\\', backslashes * 2 + 1).Append('"');
                backslashes = 0;
            }
            else
            {
                text.Append('\\', backslashes).Append(character);
                backslashes = 0;
            }
        }
        return text.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Joins the quoted arguments into one command line. It sets no shell and no window, so
    /// standard streams can be redirected.
    /// </summary>
    private static ProcessStartInfo HiddenStart(string executable, string directory, params string[] arguments)
    {
        List<string> quoted = new List<string>();
        foreach (string argument in arguments) quoted.Add(Quote(argument));
        return new ProcessStartInfo(executable, String.Join(" ", quoted.ToArray()))
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
    }

    /// <summary>
    /// Collects python.exe and then py.exe from each PATH directory, skipping WindowsApps entries,
    /// empty entries and duplicates. Each candidate is then probed in that order, and the first one
    /// that reports a 3.10 or newer interpreter wins.
    /// </summary>
    private static string FindPython()
    {
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        List<string> candidates = new List<string>();
        foreach (string name in new string[] { "python.exe", "py.exe" })
        {
            foreach (string rawDirectory in path.Split(Path.PathSeparator))
            {
                string directory = rawDirectory.Trim().Trim('"');
                if (directory.Length == 0 ||
                    directory.IndexOf("\\WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                try
                {
                    string candidate = Path.Combine(directory, name);
                    // Relative PATH entries are ignored, so a candidate cannot resolve against the
                    // current directory.
                    if (Path.IsPathRooted(candidate) && File.Exists(candidate) &&
                        !candidates.Contains(candidate)) candidates.Add(candidate);
                }
                catch (ArgumentException) { }
            }
        }
        foreach (string candidate in candidates)
        {
            try
            {
                // Prints the interpreter path and exits 0 only when the version is at least 3.10.
                // Older versions exit with code 1 and print nothing useful.
                string probe = "import sys; print(sys.executable) if sys.version_info >= (3,10) " +
                    "else None; raise SystemExit(0 if sys.version_info >= (3,10) else 1)";
                // The py launcher needs -3 to pick a Python 3 interpreter.
                string[] arguments = Path.GetFileName(candidate).Equals("py.exe",
                    StringComparison.OrdinalIgnoreCase) ? new string[] { "-3", "-c", probe }
                    : new string[] { "-c", probe };
                ProcessStartInfo startInfo = HiddenStart(candidate,
                    AppDomain.CurrentDomain.BaseDirectory, arguments);
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                // The probe must not see any shop credentials that exist in the launcher's
                // environment.
                startInfo.EnvironmentVariables.Remove(ShopToken);
                startInfo.EnvironmentVariables.Remove(ShopUrl);
                startInfo.EnvironmentVariables.Remove(ShopOpen);
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null) continue;
                    // A candidate that hangs for 5 seconds is killed and skipped.
                    if (!process.WaitForExit(5000))
                    {
                        process.Kill();
                        process.WaitForExit(1000);
                        continue;
                    }
                    if (process.ExitCode != 0) continue;
                    string executable = process.StandardOutput.ReadToEnd().Trim();
                    // Returns the path Python itself reports, so a py.exe candidate resolves to
                    // the real interpreter.
                    if (Path.IsPathRooted(executable) && File.Exists(executable)) return executable;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Both the string length and the serializer are capped at 65536 characters, and nesting is
    /// limited to 20 levels. A top-level array or scalar fails the cast and is rejected.
    /// </summary>
    private static Dictionary<string, object> JsonObject(string value)
    {
        if (value.Length > 65536)
        {
            throw new UserError("A oficina de testes devolveu uma resposta inválida. Nenhuma compra foi efetuada.");
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer
        {
            MaxJsonLength = 65536,
            RecursionLimit = 20
        };
        Dictionary<string, object> result = serializer.DeserializeObject(value)
            as Dictionary<string, object>;
        if (result == null)
        {
            throw new UserError("Não foi possível validar a oficina local de testes.");
        }
        return result;
    }

    private static bool StringField(Dictionary<string, object> value, string key, string expected)
    {
        object field;
        return value.TryGetValue(key, out field) && field is string && (string)field == expected;
    }

    private static string ReadReady(string path)
    {
        if (new FileInfo(path).Length > 1024)
        {
            throw new UserError("O arranque da oficina de testes não pôde ser validado.");
        }
        Dictionary<string, object> value = JsonObject(File.ReadAllText(path, Encoding.UTF8));
        object portValue;
        if (value.Count != 3 || !StringField(value, "mode", "sandbox") ||
            !StringField(value, "host", "127.0.0.1") || !value.TryGetValue("port", out portValue) ||
            !(portValue is int) || (int)portValue < 1 || (int)portValue > 65535)
        {
            throw new UserError("O arranque da oficina de testes não pôde ser validado.");
        }
        // Built from the parsed integer, so the result always passes ValidUrl.
        return "http://127.0.0.1:" + ((int)portValue).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires exactly the four named keys, each an integer from 0 to 1,000,000. Any extra or
    /// missing key fails the count or lookup check.
    /// </summary>
    private static bool InventoryValid(object value)
    {
        Dictionary<string, object> items = value as Dictionary<string, object>;
        if (items == null || items.Count != 4) return false;
        string[] names = new string[] { "hammer", "mallet", "bomb", "wrench" };
        foreach (string name in names)
        {
            object amount;
            if (!items.TryGetValue(name, out amount) || !(amount is int) ||
                (int)amount < 0 || (int)amount > 1000000) return false;
        }
        return true;
    }

    /// <summary>
    /// Any failure, whether in input shape, HTTP, size or content, is turned into one UserError.
    /// Callers see only success or that single error.
    /// </summary>
    private static void ValidateWallet(string url, string token)
    {
        try
        {
            if (!ValidUrl(url) || !ValidToken(token))
                throw new InvalidOperationException();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "/v1/wallet");
            // Redirects and proxies are disabled so the request and its bearer token stay on the
            // validated loopback address.
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = 3000;
            request.ReadWriteTimeout = 3000;
            request.Headers["Authorization"] = "Bearer " + token;
            request.Accept = "application/json";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the header is absent, which passes this test, so the
                // body size is also enforced while reading.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.ContentLength > 65536 ||
                    response.ContentType == null ||
                    !response.ContentType.StartsWith("application/json",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException();
                }
                using (StreamReader reader = new StreamReader(
                    response.GetResponseStream(), Encoding.UTF8))
                {
                    // One character beyond the limit lets an oversized body be detected. Reading
                    // 65537 characters makes used exceed 65536, and the response is rejected.
                    char[] buffer = new char[65537];
                    int used = 0;
                    while (used < buffer.Length)
                    {
                        int read = reader.Read(buffer, used, buffer.Length - used);
                        if (read == 0) break;
                        used += read;
                    }
                    if (used > 65536) throw new InvalidOperationException();
                    Dictionary<string, object> value = JsonObject(new String(buffer, 0, used));
                    object realMoney;
                    object inventory;
                    object ownedInventory;
                    // The body must declare sandbox mode, EUR, real_money false, and two valid
                    // inventories.
                    if (!StringField(value, "mode", "sandbox") ||
                        !StringField(value, "currency", "EUR") ||
                        !value.TryGetValue("real_money", out realMoney) ||
                        !(realMoney is bool) || (bool)realMoney ||
                        !value.TryGetValue("inventory", out inventory) ||
                        !InventoryValid(inventory) ||
                        !value.TryGetValue("owned_inventory", out ownedInventory) ||
                        !InventoryValid(ownedInventory))
                    {
                        throw new InvalidOperationException();
                    }
                    // These casts cannot fail after InventoryValid, and both dictionaries have the
                    // same four keys, so owned[name] always exists.
                    var items = (Dictionary<string, object>)inventory;
                    var owned = (Dictionary<string, object>)ownedInventory;
                    foreach (string name in items.Keys)
                    {
                        // No item's inventory count may exceed its owned_inventory count.
                        if ((int)items[name] > (int)owned[name])
                            throw new InvalidOperationException();
                    }
                }
            }
        }
        catch (Exception)
        {
            throw new UserError("Não foi possível confirmar a ligação segura à oficina local de testes. " +
                "Nenhuma compra foi efetuada. Volta a abrir o jogo.");
        }
    }

    /// <summary>
    /// Clears all three shop variables and sets the URL and token only when both are present. It
    /// then blocks until the game exits and turns a non-zero exit code into a UserError.
    /// </summary>
    private static int RunGame(string game, string directory, string url, string token)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(game)
        {
            WorkingDirectory = directory,
            UseShellExecute = false
        };
        startInfo.EnvironmentVariables.Remove(ShopUrl);
        startInfo.EnvironmentVariables.Remove(ShopToken);
        startInfo.EnvironmentVariables.Remove(ShopOpen);
        if (url != null && token != null)
        {
            startInfo.EnvironmentVariables[ShopUrl] = url;
            startInfo.EnvironmentVariables[ShopToken] = token;
        }
        using (Process process = Process.Start(startInfo))
        {
            if (process == null) throw new UserError("Não foi possível abrir Mack Tier. Volta a abrir o jogo.");
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new UserError("Mack Tier terminou inesperadamente. As simulações guardadas continuam disponíveis na próxima sessão.");
            }
        }
        return 0;
    }
}
