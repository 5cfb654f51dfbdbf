/*
 * Checks an update server for a newer build of this platform, downloads its archive, verifies the
 * SHA-256 hash and hands the swap to a script that runs after the game quits. Init must run first:
 * it reads the installed build number, builds the bar and may start the first check. Check fills
 * PublishedBuild and publishedSha, and Download later compares its hash against that publishedSha.
 * Every state change goes through Set, which redraws the bar and raises Changed. InstallAndRestart
 * acts only from Ready, reached only after a matching hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// Self-update:
    ///   download the archive the update server publishes -> verify SHA-256 against VERSION.txt
    ///   -> unpack over the install and restart. No installer, no sudo, no Finder, not even on
    ///   macOS: each release carries the platform's ready-made build.
    /// Reachable from the lobby at any time (`CheckNow`). Launchers opt in with -autoupdate,
    /// which also installs without asking; everyone else is asked first.
    /// </summary>
    public class Updater : MonoBehaviour
    {
        /// <summary>
        /// Checking, Downloading and Verifying are the busy states that CheckNow will not
        /// interrupt; StartUpdate accepts only Available and Failed.
        /// </summary>
        public enum State { Idle, Checking, UpToDate, Available, Downloading, Verifying, Ready, Failed }
        public State Current { get; private set; }
        public string Error { get; private set; } = "";
        /// <summary>
        /// Stays 0 when neither the bundled "build" asset nor -installedbuild parses, and Init then
        /// skips the automatic check.
        /// </summary>
        public long InstalledBuild { get; private set; }
        public long PublishedBuild { get; private set; }
        /// <summary>
        /// Fraction from 0 to 1 taken from the request's downloadProgress; RefreshBar clamps it
        /// before drawing.
        /// </summary>
        public float Progress { get; private set; }
        public event Action Changed;

        SelbevanApp app;
        /// <summary>
        /// Lowercased by Check, and empty when VERSION.txt has no key for this platform, which
        /// makes verification fail its 64-character test.
        /// </summary>
        string publishedSha = "";

        VisualElement bar;
        Label barText;
        Button barAction, barLater;
        VisualElement barFill;
        bool dismissed;

        /// <summary>
        /// Empty on any other runtime, including the Unity editor, and Init then skips the
        /// automatic check.
        /// </summary>
        static string Platform => Application.platform == RuntimePlatform.OSXPlayer ? "macos"
            : Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
            : Application.platform == RuntimePlatform.LinuxPlayer ? "linux"
            : Application.platform == RuntimePlatform.Android ? "android" : "";

        /// <summary>
        /// All update files sit under this prefix, e.g. Base + "VERSION.txt" and Base + "linux" for
        /// the Linux archive; -updates replaces the default server.
        /// </summary>
        static string Base => (SelbevanApp.Arg("-updates") ?? SelbevanApp.DefaultServer) + "/download/";

        public void Init(SelbevanApp selbevanApp, VisualElement root)
        {
            app = selbevanApp;
            var stamp = Resources.Load<TextAsset>("build");
            if (stamp != null && long.TryParse(stamp.text.Trim(), out var b)) InstalledBuild = b;
            // A parsable -installedbuild wins over the bundled stamp; an absent argument parses as
            // "" and leaves the stamp's value.
            if (long.TryParse(SelbevanApp.Arg("-installedbuild") ?? "", out var forced)) InstalledBuild = forced;

            // Built before the early return so a later CheckNow from the lobby still has a bar to
            // show.
            BuildBar(root);
            if (Platform.Length == 0 || InstalledBuild == 0
                || SelbevanApp.HasArg("-autopilot") || SelbevanApp.HasArg("-probe") || SelbevanApp.HasArg("-noupdate")) return;
            StartCoroutine(Check());
        }

        /// <summary>
        /// Error is reset on every transition unless one is passed, so an old failure text never
        /// sticks to a new state.
        /// </summary>
        void Set(State state, string error = "")
        {
            Current = state;
            Error = error;
            RefreshBar();
            Changed?.Invoke();
        }

        /// <summary>Lobby button path: a fresh check any time, unless one is already in progress.</summary>
        public void CheckNow()
        {
            if (Current == State.Checking || Current == State.Downloading || Current == State.Verifying) return;
            // A manual check undoes "Later", so a found update is shown again.
            dismissed = false;
            StartCoroutine(Check());
        }

        IEnumerator Check()
        {
            Set(State.Checking);
            using (var request = UnityWebRequest.Get(Base + "VERSION.txt"))
            {
                request.timeout = 15;
                yield return request.SendWebRequest();
                // A network failure returns to Idle rather than Failed, so the bar stays hidden
                // instead of reporting an error.
                if (request.result != UnityWebRequest.Result.Success) { Set(State.Idle); yield break; }
                var values = new Dictionary<string, string>();
                foreach (var line in request.downloadHandler.text.Split('\n'))
                {
                    // Splits at the first colon only, so values may hold colons; lines without
                    // one, or starting with one, are skipped, and a repeated key keeps its last
                    // value. Trim also drops the '\r' of CRLF lines, e.g. "build-linux: 412\r"
                    // gives "412".
                    var index = line.IndexOf(':');
                    if (index > 0) values[line[..index].Trim()] = line[(index + 1)..].Trim();
                }
                values.TryGetValue("build-" + Platform, out var build);
                values.TryGetValue("sha256-" + Platform, out publishedSha);
                publishedSha = (publishedSha ?? "").ToLowerInvariant();
                // A missing or unparsable build becomes 0, which reads as UpToDate for any
                // installed build of 0 or more; installed 410 against published 412 gives
                // Available.
                long.TryParse(build ?? "", out var latest);
                PublishedBuild = latest;
                Set(latest > InstalledBuild ? State.Available : State.UpToDate);

                if (Current == State.Available && SelbevanApp.HasArg("-autoupdate")) StartUpdate();
            }
        }

        void Update()
        {
            // Polled every frame; with -autoupdate a Ready state installs at once, and if that
            // throws, the switch to Failed stops the polling.
            if (Current == State.Ready && SelbevanApp.HasArg("-autoupdate")) InstallAndRestart();
        }

        /// <summary>
        /// Linux gets a gzipped tar to match tar -xzf in its script; Windows and macOS unpack a zip
        /// with Expand-Archive or ditto -k.
        /// </summary>
        string ArchiveName => Platform == "linux" ? "update.tar.gz" : "update.zip";

        string WorkDir => Path.Combine(Application.temporaryCachePath, "selbevan-update");

        static string InstallPath()
        {
            // Unity's dataPath is the Data folder beside the executable, or Contents inside a
            // macOS bundle, so its parent is the install folder or the .app itself.
            var d = Application.dataPath;
            return Path.GetFullPath(Path.Combine(d, ".."));
        }

        /// <summary>
        /// Preflight, decided before anything is downloaded: a translocated app and an
        /// unwritable folder each get a plain reason rather than a bare "Update failed".
        /// </summary>
        static string Obstacle()
        {
            var installPath = InstallPath();
            // macOS runs quarantined apps from a randomized AppTranslocation path, so the app must
            // be moved before it can update. The result is an I18n key that StartUpdate
            // translates.
            if (installPath.Contains("/AppTranslocation/")) return "ui.update.moveFirst";
            try
            {
                // The old install is set aside next to itself, so its parent must take the write.
                var parent = Path.GetDirectoryName(installPath.TrimEnd('/', '\\')) ?? installPath;
                var probe = Path.Combine(parent, ".selbevan-write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return "";
            }
            catch (Exception) { return "ui.update.notWritable"; }
        }

        public void StartUpdate()
        {
            // Failed is accepted so the bar's retry can download again using the hash from the
            // last check.
            if (Current != State.Available && Current != State.Failed) return;
            var obstacle = Obstacle();
            if (obstacle.Length > 0) { Set(State.Failed, I18n.T(obstacle)); return; }
            StartCoroutine(Download());
        }

        IEnumerator Download()
        {
            Progress = 0;
            Set(State.Downloading);
            var dir = WorkDir;
            var archive = Path.Combine(dir, ArchiveName);
            try
            {
                // Each attempt starts from an empty work directory, removing old archives, scripts
                // and any leftover "new" folder.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch (Exception e) { Set(State.Failed, e.Message); yield break; }

            using (var request = new UnityWebRequest(Base + Platform, UnityWebRequest.kHttpVerbGET))
            {
                // The archive streams straight to disk, and an aborted request deletes the partial
                // file.
                request.downloadHandler = new DownloadHandlerFile(archive) { removeFileOnAbort = true };
                var operation = request.SendWebRequest();
                // Set is not called while downloading, so RefreshBar is called directly to move
                // the percentage each frame.
                while (!operation.isDone) { Progress = request.downloadProgress; RefreshBar(); yield return null; }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Set(State.Failed, I18n.T("ui.update.downloadFailed"));
                    yield break;
                }
            }

            Set(State.Verifying);
            yield return null;                             // let the bar repaint before the hash
            string actual;
            try
            {
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(archive))
                    actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception e) { Set(State.Failed, e.Message); yield break; }
            // A published hash that is missing or not 64 characters fails like a mismatch, so
            // Ready is reached only with a matching hash.
            if (publishedSha.Length != 64 || actual != publishedSha) { Set(State.Failed, I18n.T("ui.update.checksum")); yield break; }

            Set(State.Ready);
        }

        /// <summary>
        /// A helper script waits for this process to exit, puts the new build into place and
        /// only then relaunches. On macOS and Linux the swap is two renames with the old folder
        /// set aside first - an unpack crash can never leave an app half-replaced.
        /// </summary>
        public void InstallAndRestart()
        {
            if (Current != State.Ready) return;
            try
            {
                var dir = WorkDir;
                var archive = Path.Combine(dir, ArchiveName);
                var install = InstallPath();
                // The script is given this process id so it touches no files until this process
                // has exited.
                var pid = Process.GetCurrentProcess().Id;
                var shell = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir };

                if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    var script = Path.Combine(dir, "update.ps1");
                    // Waits up to 60 seconds for the exit plus a short pause, unpacks over the
                    // install with -Force overwriting in place, then starts the executable. Paths
                    // sit in single-quoted literals, hence Quote.
                    File.WriteAllText(script,
                        "$ErrorActionPreference = 'Stop'\n"
                        + $"try {{ Wait-Process -Id {pid} -Timeout 60 -ErrorAction SilentlyContinue }} catch {{}}\n"
                        + "Start-Sleep -Milliseconds 500\n"
                        + $"Expand-Archive -LiteralPath '{Quote(archive)}' -DestinationPath '{Quote(install)}' -Force\n"
                        + $"Start-Process -FilePath '{Quote(Path.Combine(install, "Priviria.exe"))}'\n");
                    shell.FileName = "powershell.exe";
                    shell.Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"";
                }
                else
                {
                    var macos = Application.platform == RuntimePlatform.OSXPlayer;
                    var script = Path.Combine(dir, "update.sh");
                    // Polls with kill -0 every 0.3 s until the game is gone, then recreates an
                    // empty "new" folder in the work directory; any failed step before the swap
                    // exits without touching the install.
                    var sh =
                        "#!/bin/sh\n"
                        + $"while kill -0 {pid} 2>/dev/null; do sleep 0.3; done\n"
                        + $"cd {Sh(dir)} || exit 1\nrm -rf new && mkdir new || exit 1\n";
                    if (macos)
                    {
                        // Never copy files into the .app in place: the whole bundle is swapped,
                        // and ditto keeps the signature, resource forks and symlinks intact.
                        sh += $"/usr/bin/ditto -x -k {Sh(archive)} new || exit 1\n[ -d new/Priviria.app ] || exit 1\n"
                            + $"rm -rf {Sh(install + ".old")}\n"
                            + $"mv {Sh(install)} {Sh(install + ".old")} || exit 1\n"
                            + $"if mv new/Priviria.app {Sh(install)}; then rm -rf {Sh(install + ".old")}; "
                            + $"else mv {Sh(install + ".old")} {Sh(install)}; fi\n"
                            + $"/usr/bin/xattr -dr com.apple.quarantine {Sh(install)} 2>/dev/null\n"
                            + $"/usr/bin/open {Sh(install)}\n";
                    }
                    else
                    {
                        // Expects the archive to hold a Priviria folder with Priviria.x86_64,
                        // swaps it in the same way, restores the execute bit and relaunches
                        // detached with nohup.
                        sh += $"tar -xzf {Sh(archive)} -C new || exit 1\n[ -f new/Priviria/Priviria.x86_64 ] || exit 1\n"
                            + $"rm -rf {Sh(install + ".old")}\n"
                            + $"mv {Sh(install)} {Sh(install + ".old")} || exit 1\n"
                            + $"if mv new/Priviria {Sh(install)}; then rm -rf {Sh(install + ".old")}; "
                            + $"else mv {Sh(install + ".old")} {Sh(install)}; fi\n"
                            + $"chmod +x {Sh(Path.Combine(install, "Priviria.x86_64"))}\n"
                            + $"nohup {Sh(Path.Combine(install, "Priviria.x86_64"))} >/dev/null 2>&1 &\n";
                    }
                    File.WriteAllText(script, sh);
                    shell.FileName = "/bin/sh";
                    // The script runs under nohup in the background so it outlives
                    // Application.Quit; the single-quoted path is wrapped in -c "…", so its double
                    // quotes are escaped.
                    shell.Arguments = "-c \"nohup /bin/sh " + Sh(script).Replace("\"", "\\\"") + " >/dev/null 2>&1 &\"";
                }

                Process.Start(shell);
                // Quitting is what releases the script's wait loop.
                Application.Quit();
            }
            catch (Exception e) { Set(State.Failed, e.Message); }
        }

        /// <summary>
        /// POSIX single quoting: each ' becomes '\'' so it's becomes 'it'\''s'.
        /// </summary>
        static string Sh(string value) => "'" + value.Replace("'", "'\\''") + "'";
        /// <summary>
        /// PowerShell doubles a quote inside single-quoted strings, O'Neil becoming O''Neil;
        /// callers add the outer quotes.
        /// </summary>
        static string Quote(string value) => value.Replace("'", "''");

        public void OpenDownloadPage() => Application.OpenURL(SelbevanApp.DefaultServer + "/download");

        // ---- the bar ----

        void BuildBar(VisualElement root)
        {
            // Starts with "a-enter", which RefreshBar removes 60 ms after the bar becomes visible.
            bar = Ui.In(K.Box("u-bar", "glass", "a-enter"), root);
            Ui.In(K.Icon("arrow-down", 20, Theme.TextPrimary), bar);
            var col = Ui.In(K.Col("grow", "ml-12"), bar);
            col.style.flexShrink = 1;
            barText = Ui.In(K.Text("", "t-14", "t-medium", "wrap"), col);
            var track = Ui.In(K.Box("u-track"), col);
            barFill = Ui.In(K.Box("u-fill"), track);
            // The label is a placeholder; RefreshBar sets it for each state.
            barAction = Ui.In(Ui.Cls(K.Button(" ", OnAction, K.Tone.Primary, K.Size.S), "ml-12"), bar);
            // "Later" hides the bar until CheckNow clears dismissed.
            barLater = Ui.In(Ui.Cls(K.Button(I18n.T("ui.update.later"), () => { dismissed = true; RefreshBar(); },
                K.Tone.Ghost, K.Size.S), "ml-8"), bar);
            Ui.Show(bar, false);
        }

        void OnAction()
        {
            switch (Current)
            {
                // Android never installs itself; its action opens the download page instead.
                case State.Available: if (Platform == "android") OpenDownloadPage(); else StartUpdate(); break;
                case State.Ready: InstallAndRestart(); break;
                case State.Failed: OpenDownloadPage(); break;
            }
        }

        void RefreshBar()
        {
            if (bar == null) return;
            bool shown = !dismissed && (Current == State.Available || Current == State.Downloading
                || Current == State.Verifying || Current == State.Ready || Current == State.Failed);
            // A None display means the bar is only now appearing.
            if (shown && bar.resolvedStyle.display == DisplayStyle.None)
                bar.schedule.Execute(() => bar.RemoveFromClassList("a-enter")).StartingIn(60);
            Ui.Show(bar, shown);
            if (!shown) return;

            var busy = Current == State.Downloading || Current == State.Verifying;
            // The progress track shows only while busy, and the action button only while not busy.
            Ui.Show(barFill.parent, busy);
            barFill.style.width = Length.Percent(Mathf.Clamp01(Progress) * 100f);
            Ui.Show(barAction, !busy);
            // Ready offers no "Later", only restart.
            Ui.Show(barLater, Current == State.Available || Current == State.Failed);

            switch (Current)
            {
                case State.Available:
                    barText.text = I18n.T("ui.update.available");
                    K.SetButtonText(barAction, I18n.T(Platform == "android" ? "ui.update.download" : "ui.update.install"));
                    break;
                case State.Downloading:
                    // Progress is rounded to whole percent, e.g. 0.437 shows as 44.
                    barText.text = I18n.T("ui.update.downloading", ("percent", Mathf.RoundToInt(Progress * 100)));
                    break;
                case State.Verifying: barText.text = I18n.T("ui.update.verifying"); break;
                case State.Ready:
                    barText.text = I18n.T("ui.update.ready");
                    K.SetButtonText(barAction, I18n.T("ui.update.restart"));
                    break;
                case State.Failed:
                    // Any error detail follows the translated failure text after two spaces.
                    barText.text = I18n.T("ui.update.failed") + (Error.Length > 0 ? "  " + Error : "");
                    K.SetButtonText(barAction, I18n.T("ui.update.openPage"));
                    break;
            }
        }
    }
}
