/*
 * End-to-end tests that start the VelvaroMac executable next to the test assembly, feed it a
 * semicolon-separated command script on stdin (menu, click with a slash path, app, type, key,
 * layout, wait, toast-click) and assert on the lines it prints: status, the menu tree, field
 * contents, input source, sound, toast and open. Each test gets a fresh temporary HOME, and files
 * the app writes there are read back: settings.json, the LaunchAgents plist and the log. A second
 * Run in the same test reuses that home and so starts from the settings the first one saved.
 * Update checks go to whatever base VELVARO_UPDATE_BASE names.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Velvaro.Tests;

/// <summary>The Mac app, started as README starts it (on the macOS stand-in), driven by a
/// command script on stdin; each run has a home folder of its own.</summary>
public class MacAppTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own home folder.
    /// </summary>
    readonly string _home = Directory.CreateTempSubdirectory("velvaro-home").FullName;

    /// <summary>
    /// The default update base is a loopback port that the update test expects to answer with a
    /// failed check.
    /// </summary>
    string Run(string script, string updateBase = "http://127.0.0.1:9", bool access = true)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VelvaroMac"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        psi.Environment["HOME"] = _home;
        // With XDG_CONFIG_HOME removed, the app's config path resolves under the temporary HOME,
        // where SavedSettings looks.
        psi.Environment.Remove("XDG_CONFIG_HOME");
        psi.Environment["VELVARO_UPDATE_BASE"] = updateBase;
        if (!access) psi.Environment["MACOS_STUB_NO_ACCESS"] = "1";
        using var app = Process.Start(psi)!;
        // The trailing newline ends the last command, and closing stdin ends the script so the app
        // can exit.
        app.StandardInput.Write(script.Replace(";", "\n") + "\n");
        app.StandardInput.Close();
        // Reading starts before the wait, so a full output pipe cannot block the app while the
        // test waits for it.
        var output = app.StandardOutput.ReadToEndAsync();
        Assert.True(app.WaitForExit(60_000));
        return output.Result;
    }

    /// <summary>
    /// The file is re-read on each call, so it reflects the most recent Run.
    /// </summary>
    JsonElement SavedSettings() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(_home, ".config", "LangGuard", "settings.json"))).RootElement;

    [Fact]
    public void Menu_shows_the_status_and_every_item()
    {
        var output = Run("menu");
        Assert.StartsWith("status: ⇄", output);
        foreach (var item in new[] { "[⇄]", "Corrections: 0", "✓ Enabled", "✓ Auto-fix", "Per-app rules…", "Fix whole line / undo",
                     "Settings…", "✓ Beep on fix", "✓ Show notification on fix", "✓ Force English on focus (terminals/IDEs)",
                     "    Start at login", "Check for updates…  (v1.0.0)", "Quit Velvaro" })
            Assert.Contains(item, output);
    }

    [Fact]
    public void Toggles_flip_their_mark_and_are_saved()
    {
        var plist = Path.Combine(_home, "Library", "LaunchAgents", "com.velvaro.mac.plist");
        var output = Run("click Enabled;click Settings…/Beep on fix;click Settings…/Start at login;menu");
        Assert.Contains("status: ⏸", output);
        // Unchecked items print spaces in place of the check mark, with nested items indented two
        // more spaces.
        Assert.Contains("\n  Enabled\n", output);
        Assert.Contains("\n    Beep on fix\n", output);
        Assert.Contains("✓ Start at login", output);
        Assert.Contains("<key>RunAtLoad</key>", File.ReadAllText(plist));
        Assert.False(SavedSettings().GetProperty("Enabled").GetBoolean());
        Assert.False(SavedSettings().GetProperty("Beep").GetBoolean());

        // The same home is reused, so this click turns Start at login off again and must delete
        // the plist.
        Run("click Settings…/Start at login");
        Assert.False(File.Exists(plist));
    }

    [Fact]
    public void Per_app_rules_are_offered_saved_listed_and_removed()
    {
        // Typing in Safari offers it under "This app:", and switching to Notes shows that the
        // saved rule stays listed after the app changes.
        var output = Run("app Safari;type x;click Per-app rules…/This app:  Safari/Never fix here;app Notes;type x;menu");
        Assert.Contains("Safari   —   Never fix", output);
        Assert.Equal("Safari", SavedSettings().GetProperty("DisabledProcesses")[0].GetString());

        Run("click Per-app rules…/Safari   —   Never fix/Remove rule");
        Assert.Equal(0, SavedSettings().GetProperty("DisabledProcesses").GetArrayLength());
    }

    [Fact]
    public void A_newer_version_is_offered_and_opens_its_download()
    {
        // A listener on port 0 gets a free port from the system and is stopped so that
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // The background server answers every request with the same release JSON until the
        // listener stops.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                using var w = new StreamWriter(ctx.Response.OutputStream);
                // The $$ raw string keeps single braces as JSON text, and only {{port}} is
                // interpolated.
                await w.WriteAsync($$"""{"version":"9.1.0","notes":"","mac_url":"http://127.0.0.1:{{port}}/velvaro.dmg"}""");
            }
        });
        var output = Run("wait 1500;menu;click ⬇  Download update v9.1.0;toast-click", $"http://127.0.0.1:{port}");
        Assert.Contains("toast: Velvaro v9.1.0 is available", output);
        Assert.Contains("⬇  Download update v9.1.0", output);
        // The download URL is opened twice, once by the menu item and once by clicking the toast.
        Assert.Equal(2, output.Split($"open: http://127.0.0.1:{port}/velvaro.dmg").Length - 1);

        // This Run uses the default base, so the manual check must report a failure.
        Assert.Contains("toast: Update check failed", Run("click Check for updates…  (v1.0.0);wait 1500"));
    }

    [Fact]
    public void Without_input_access_the_app_starts_and_asks_for_it()
    {
        // The trailing space ends the word; without access nothing is fixed and the field keeps
        // the typed text.
        var output = Run("menu;type akuo ", access: false);
        Assert.StartsWith("status: ⚠", output);
        Assert.Contains("open: x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility", output);
        Assert.Contains("[⚠]\n  ⚠ Needs Accessibility permission  (disabled)\n  Open Accessibility Settings…", output);
        Assert.Contains("field: \"akuo \"", output);
        Assert.Contains("Active=False Error=Could not create", File.ReadAllText(Path.Combine(_home, "Library", "Logs", "Velvaro.log")));
    }

    [Fact]
    public void A_word_typed_in_the_wrong_layout_is_retyped_and_the_source_switched()
    {
        var output = Run("app TextEdit;type akuo ;menu");
        Assert.Contains("sound: Tink\ntoast: Fixed wrong-language typing | \"akuo\" → \"שלום\"", output);
        Assert.Contains("field: \"שלום \"\ninput source: Hebrew", output);
        Assert.Contains("Corrections: 1", output);
        Assert.Equal(1, SavedSettings().GetProperty("CorrectionsMade").GetInt32());

        // The keys for "hello" under the Hebrew layout first read as "יקךךם", are fixed back to
        // "hello", and the source is switched to US.
        output = Run("type hello ;layout he;type hello ");
        Assert.Contains("field: \"hello \"\ninput source: Hebrew\n", output);
        Assert.Contains("\"יקךךם\" → \"hello\"", output);
        Assert.Contains("field: \"hello hello \"\ninput source: US", output);
    }

    [Fact]
    public void Cmd_p_after_a_fix_undoes_it_and_protects_the_word()
    {
        // Cmd+P right after a fix restores the typed keys and the source, and it adds the word to
        // ProtectedWords, so the same word typed again stays as typed.
        var output = Run("app TextEdit;type akuo ;key cmd+p;type akuo ;menu");
        Assert.Contains("field: \"akuo \"\ninput source: US\nfield: \"akuo akuo \"", output);
        Assert.Contains("Protected: 1", output);
        Assert.Equal("akuo", SavedSettings().GetProperty("ProtectedWords")[0].GetString());
    }

    [Fact]
    public void A_word_corrected_by_hand_is_left_alone()
    {
        // Backspace inside the word counts as a hand correction, which blocks the fix once the
        // word is finished.
        Assert.Contains("field: \"akuo \"", Run("app TextEdit;type akuu;key backspace;type o "));
    }

    [Fact]
    public void App_rules_and_switches_limit_the_fixes()
    {
        Assert.Contains("field: \"x akuo \"", Run("app Mail;type x ;click Per-app rules…/This app:  Mail/Never fix here;type akuo "));
        // English-only stops the fix, and keys typed after switching to Hebrew still come out as
        // "hello".
        var output = Run("app Mail;type x ;click Per-app rules…/This app:  Mail/English-only (logins, terminals…);type akuo ;layout he;type hello ");
        Assert.Contains("field: \"x akuo \"", output);
        Assert.Contains("field: \"x akuo hello \"", output);
        // Focusing Terminal switches the source back to US, since Force English on focus starts
        // checked.
        Assert.Contains("input source: US", Run("layout he;app Terminal"));
        Assert.Contains("field: \"akuo \"", Run("click Enabled;app Notes;type akuo "));
    }

    [Fact]
    public void With_auto_fix_off_cmd_p_converts_the_line()
    {
        // With auto-fix off the word stays as typed until Cmd+P converts the line, changing only
        // the wrong-layout word and switching the source to Hebrew.
        var output = Run("click Auto-fix;app TextEdit;type akuo world;key cmd+p;wait 800");
        Assert.Contains("field: \"akuo world\"\nfield: \"שלום world\"\ninput source: Hebrew", output);
    }
}
