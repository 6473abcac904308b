/*
 * A launcher window: it reads a licence config when it is built, restores a cached licence once
 * loaded, activates a typed key, installs the newest installable release, lets the user pick an
 * existing executable, and starts it. Three fields drive every button: _claims, _gamePath and
 * _installedGameVerified. After any of them changes, handlers re-run the trust check, then rebuild
 * the module list, then recompute buttons. Preferences live in three files under local application
 * data. If the config fails to load, both services stay null and the handlers return early.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZalmeLix.Licensing;
using Microsoft.Win32;

namespace ZalmeLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Expected file name; paths are compared to it case-insensitively.
    /// </summary>
    private const string GameExeName = "GardemexScienceLabs.exe";
    /// <summary>
    /// Holds the last path that passed verification; only RefreshGameTrustAsync causes it to be
    /// written.
    /// </summary>
    private readonly string _gamePathFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardemexScienceLabs", "game-path.txt");
    private readonly LicenseService? _licenseService;
    private readonly ReleaseInstaller? _releaseInstaller;
    /// <summary>
    /// Null until a cached or freshly activated licence is accepted; play and update depend on it.
    /// </summary>
    private LicenseClaims? _claims;
    private string? _gamePath;
    /// <summary>
    /// Set only by RefreshGameTrustAsync, which resets it to false before each check.
    /// </summary>
    private bool _installedGameVerified;

    public MainWindow()
    {
        InitializeComponent();
        // Options load first; the _loadingOptions flag keeps any Option_Changed raised while the
        // boxes are filled from writing the file back.
        LoadOptions();
        LoadModulesOff();
        // The restored path is not trusted yet: the flag stays false until a licence exists, so
        // the text below reports no verified installation.
        _gamePath = LoadGamePath();
        UpdateGamePathText();
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "licence.config.json");
            // Caught below; the services stay null, so activation is disabled and every later
            // handler exits at its null check.
            if (!File.Exists(configPath)) throw new LicenseException("Configuration de licence absente. Installez une version configurée du launcher.");
            LicenseConfig cfg = JsonSerializer.Deserialize<LicenseConfig>(File.ReadAllBytes(configPath)) ?? throw new LicenseException("Configuration de licence invalide.");
            _licenseService = new(cfg);
            _releaseInstaller = new(cfg, null, _licenseService);
            // Reading the cache is deferred to Loaded, so it starts after the window is shown
            // rather than inside the constructor.
            Loaded += LoadCachedLicense;
        }
        catch (Exception ex) when (ex is LicenseException or IOException or JsonException)
        {
            // With _claims null, UpdateButtons leaves Play and Update disabled.
            StatusText.Text = ex.Message; ActivateButton.IsEnabled = false; UpdateButtons();
        }
    }

    private async void LoadCachedLicense(object sender, RoutedEventArgs e)
    {
        if (_licenseService is null) return;
        try
        {
            // Passes the current UTC time; null means no cached licence is usable now.
            _claims = await _licenseService.LoadUsableCachedLicenseAsync(DateTimeOffset.UtcNow);
            StatusText.Text = _claims is null ? "Activez votre licence Gardemex." : "Licence valide détectée sur cet appareil.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable cache counts as no licence, so the user must activate again.
            _claims = null; StatusText.Text = "Le cache de licence est illisible; un nouveau contrôle est requis.";
        }
        UpdateLicenseScopeText();
        RefreshUpdateStatus();
        // Trust is refreshed before modules and buttons, because UpdateButtons reads
        // _installedGameVerified.
        await RefreshGameTrustAsync();
        await RefreshModulesAsync();
        UpdateButtons();
        AppLog.Info($"LOAD CACHE claims_present={_claims is not null} gamePath={_gamePath ?? "(none)"} trusted={_installedGameVerified}");
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseService is null) return;
        string key = LicenseKeyBox.Password;
        if (string.IsNullOrWhiteSpace(key)) { StatusText.Text = "Saisissez votre clé de licence."; return; }
        SetBusy(true, "Vérification de la licence en cours…");
        try
        {
            // If this throws, the assignment never happens and _claims keeps its earlier value;
            // the catches below only change the status text.
            _claims = await _licenseService.ActivateAsync(key);
            // Cleared here on success and again in finally, so the key never stays in the box
            // after any outcome.
            LicenseKeyBox.Clear();
            StatusText.Text = "Licence activée et preuve signée enregistrée sur cet appareil.";
            UpdateLicenseScopeText();
            RefreshUpdateStatus();
            await RefreshGameTrustAsync();
            await RefreshModulesAsync();
        }
        catch (LicenseException ex) { StatusText.Text = ex.Message; }
        catch (HttpRequestException) { StatusText.Text = "Connexion au service d’activation impossible. Votre licence locale vérifiée reste disponible."; }
        catch (TaskCanceledException) { StatusText.Text = "Le service d’activation n’a pas répondu à temps."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = "La licence est valide, mais son cache local n’a pas pu être enregistré."; }
        finally { LicenseKeyBox.Clear(); SetBusy(false); UpdateButtons(); }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_claims is null || _licenseService is null || _releaseInstaller is null) return;
        // Null means no release the claims allow at this time; the handler stops before going
        // busy.
        var release = _licenseService.NewestInstallableRelease(_claims, DateTimeOffset.UtcNow);
        if (release is null) { StatusText.Text = "Aucune release acquise et disponible pour installation."; return; }
        SetBusy(true, "Préparation du téléchargement vérifié…");
        try
        {
            // Progress created on the UI thread posts its callbacks back to that thread, so the
            // lambda may set StatusText directly.
            var progress = new Progress<string>(message => StatusText.Text = message);
            // The installer returns the executable path, which replaces _gamePath before the trust
            // check; on failure _gamePath keeps its previous value.
            _gamePath = await _releaseInstaller.InstallAsync(_claims, release, SelectedOptions(), progress);
            await RefreshGameTrustAsync();
            // A finished install is not enough: the message follows the verification result.
            StatusText.Text = _installedGameVerified
                ? $"Version {release.Version} installée et vérifiée."
                : "La release installée n’a pas passé la vérification locale.";
        }
        catch (Exception ex) when (ex is ReleaseInstallException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        { StatusText.Text = ex is ReleaseInstallException ? ex.Message : "Le téléchargement ou l’installation n’a pas abouti; la version précédente reste installée."; }
        finally { SetBusy(false); UpdateGamePathText(); RefreshUpdateStatus(); UpdateButtons(); }
    }

    private async void ChooseGame_Click(object sender, RoutedEventArgs e)
    {
        // The filter lists only the expected file name.
        var dialog = new OpenFileDialog { Title = "Choisir Gardemex Science Labs installé", Filter = $"{GameExeName}|{GameExeName}", CheckFileExists = true, FileName = GameExeName };
        if (dialog.ShowDialog(this) != true) return;
        // The name is checked again instead of relying on the filter alone.
        if (!string.Equals(Path.GetFileName(dialog.FileName), GameExeName, StringComparison.OrdinalIgnoreCase))
        { StatusText.Text = "Sélectionnez le fichier GardemexScienceLabs.exe."; return; }
        // The chosen path is kept even if it fails verification, but Play stays disabled and only
        // a verified path gets saved.
        _gamePath = Path.GetFullPath(dialog.FileName); await RefreshGameTrustAsync();
        StatusText.Text = _installedGameVerified ? "Installation signée vérifiée." : "Cette installation n’a pas de preuve de release valide. Installez le jeu depuis le launcher.";
        UpdateButtons();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // All conditions are checked again at click time, because the file may have been removed
        // since the buttons were last set.
        if (_claims is not { CanPlay: true } || !_installedGameVerified || !IsInstalledGameValid()) return;
        // The executable starts directly, without the shell, in its own folder.
        try { Process.Start(new ProcessStartInfo { FileName = _gamePath!, WorkingDirectory = Path.GetDirectoryName(_gamePath!), UseShellExecute = false }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) { StatusText.Text = "Le jeu installé n’a pas pu démarrer. Vérifiez son installation."; }
    }

    /// <summary>
    /// Builds the component id list for install and for components.json. Example: base and Rust
    /// boxes checked, module boxes lab-a checked and lab-b unchecked, gives happycode,
    /// happycode-rust, lab-a.
    /// </summary>
    private IReadOnlyList<string> SelectedOptions()
    {
        const string happyCodeComponent = "happycode";
        const string happyCodeCppComponent = "happycode-cpp";
        const string happyCodeRustComponent = "happycode-rust";
        var options = new List<string>();
        if (HappyCodeOption.IsChecked == true) options.Add(happyCodeComponent);
        if (HappyCodeCppOption.IsChecked == true) options.Add(happyCodeCppComponent);
        if (HappyCodeRustOption.IsChecked == true) options.Add(happyCodeRustComponent);
        // An empty panel means no release was found or the fetch failed.
        var moduleBoxes = ModulesPanel.Children.OfType<CheckBox>().ToList();
        if (moduleBoxes.Count > 0)
        {
            options.AddRange(moduleBoxes.Where(box => box.IsChecked == true).Select(box => (string)box.Tag));
        }
        else if (_claims?.LabIds is { } labIds) options.AddRange(labIds.Select(lab => "lab-" + lab).Where(id => !_modulesOff.Contains(id)));
        return options;
    }

    private async Task RefreshModulesAsync()
    {
        // Cleared first so boxes from an earlier licence disappear; each early return leaves the
        // panel empty, which sends SelectedOptions to its fallback.
        ModulesPanel.Children.Clear();
        ModulesTitle.Visibility = Visibility.Collapsed;
        if (_claims is null || _licenseService is null || _releaseInstaller is null) return;
        var release = _licenseService.NewestInstallableRelease(_claims, DateTimeOffset.UtcNow);
        if (release is null) return;
        IReadOnlyList<ManifestComponent> components;
        // Fetch failures are swallowed and leave no module boxes.
        try { components = await _releaseInstaller.GetOptionalComponentsAsync(_claims, release); }
        catch (Exception ex) when (ex is ReleaseInstallException or HttpRequestException or TaskCanceledException or IOException)
        { return; }
        // Only components whose ids begin with lab- become boxes; other optional components are
        // left out of this panel.
        foreach (var component in components.Where(c => c.Id.StartsWith("lab-", StringComparison.Ordinal)))
        {
            // IsChecked is set before the handlers are attached, so building the box does not
            // write the opt-out file; Tag carries the id read by Module_Changed and
            // SelectedOptions.
            var box = new CheckBox { Content = component.Label ?? component.Id, Tag = component.Id, IsChecked = !_modulesOff.Contains(component.Id), Margin = new(0, 3, 0, 3) };
            box.Checked += Module_Changed; box.Unchecked += Module_Changed;
            ModulesPanel.Children.Add(box);
        }
        ModulesTitle.Visibility = ModulesPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }


    // Décocher une section persiste la préférence (modules-off.json,
    // comme components.json et game-path.txt); rouvrir sans ce fichier
    // = tout coché.
    private void Module_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a check box with a string Tag.
        if (sender is not CheckBox { Tag: string id } box) return;
        if (box.IsChecked == true) _modulesOff.Remove(id); else _modulesOff.Add(id);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_modulesOffFile)!);
            // Sorted ordinally so the same set always yields the same file; write errors are
            // ignored while the in-memory set keeps the change.
            File.WriteAllText(_modulesOffFile, JsonSerializer.Serialize(_modulesOff.OrderBy(x => x, StringComparer.Ordinal)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this path is ready when
    /// LoadModulesOff runs.
    /// </summary>
    private readonly string _modulesOffFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardemexScienceLabs", "modules-off.json");
    private readonly HashSet<string> _modulesOff = new(StringComparer.Ordinal);

    private void LoadModulesOff()
    {
        // A missing file or a JSON null leaves the set empty, so every module starts checked.
        try { if (File.Exists(_modulesOffFile)) foreach (var id in JsonSerializer.Deserialize<string[]>(File.ReadAllText(_modulesOffFile)) ?? []) _modulesOff.Add(id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked below raises this handler again; the flag makes those nested calls
        // return at once.
        if (_loadingOptions) return;
        _loadingOptions = true;
        // Unchecking the base option clears both sub-options; checking either sub-option turns the
        // base back on, e.g. ticking Rust with base off sets base to true.
        if (sender == HappyCodeOption && HappyCodeOption.IsChecked != true) { HappyCodeCppOption.IsChecked = false; HappyCodeRustOption.IsChecked = false; }
        else if (HappyCodeCppOption.IsChecked == true || HappyCodeRustOption.IsChecked == true) HappyCodeOption.IsChecked = true;
        _loadingOptions = false;
        // Saved after the flag is cleared, and only by the outer call.
        SaveOptions();
    }

    private void LoadOptions()
    {
        const string happyCodeComponent = "happycode";
        const string happyCodeCppComponent = "happycode-cpp";
        const string happyCodeRustComponent = "happycode-rust";
        // Default when no file exists: only the base option is checked.
        string[] selected = [happyCodeComponent];
        // A JSON null gives an empty list, so all three boxes end up unchecked.
        try { if (File.Exists(_optionsFile)) selected = JsonSerializer.Deserialize<string[]>(File.ReadAllText(_optionsFile)) ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        _loadingOptions = true;
        HappyCodeOption.IsChecked = selected.Contains(happyCodeComponent);
        HappyCodeCppOption.IsChecked = selected.Contains(happyCodeCppComponent);
        HappyCodeRustOption.IsChecked = selected.Contains(happyCodeRustComponent);
        _loadingOptions = false;
    }

    private void SaveOptions()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_optionsFile)!);
            File.WriteAllText(_optionsFile, JsonSerializer.Serialize(SelectedOptions()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns a path only when it is fully qualified and ends in the expected file name; whether
    /// the file exists is checked later.
    /// </summary>
    private string? LoadGamePath()
    {
        try
        {
            if (File.Exists(_gamePathFile))
            {
                var saved = File.ReadAllText(_gamePathFile).Trim();
                // Trim removes surrounding whitespace such as a trailing newline.
                if (IsExpectedGamePath(saved)) return Path.GetFullPath(saved);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Rejects relative paths, so a saved value cannot resolve against the current directory.
    /// </summary>
    private static bool IsExpectedGamePath(string path) =>
        Path.IsPathFullyQualified(path) && string.Equals(Path.GetFileName(path), GameExeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a non-null path of the right shape that still exists on disk.
    /// </summary>
    private bool IsInstalledGameValid() => _gamePath is not null && IsExpectedGamePath(_gamePath) && File.Exists(_gamePath);

    private async Task RefreshGameTrustAsync()
    {
        // Reset first so that an early return or a thrown exception leaves the game unverified.
        _installedGameVerified = false;
        if (_licenseService is null || _claims is null || _gamePath is null || !IsInstalledGameValid()) { UpdateGamePathText(); return; }
        try { _installedGameVerified = await _licenseService.VerifyInstalledGameAsync(_gamePath, _claims); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { _installedGameVerified = false; }
        UpdateGamePathText();
        // Only a verified path is persisted, so an unverified pick is not remembered next time.
        if (_installedGameVerified) SaveGamePath();
    }

    private void SaveGamePath()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_gamePathFile)!);
            File.WriteAllText(_gamePathFile, _gamePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void RefreshUpdateStatus()
    {
        if (_claims is null || _licenseService is null) { UpdateText.Text = ""; return; }
        // Family licences skip the date-based update check.
        if (_claims.LicensingFamily == "family") { UpdateText.Text = "Mises à jour à vie pour cette licence Family."; return; }
        bool canUpdate = _licenseService.CanUpdate(_claims, DateTimeOffset.UtcNow);
        // The last entry in Releases is shown as the announced version; it may differ from the
        // newest installable release.
        string lastVersion = _claims.Releases?.LastOrDefault()?.Version ?? "aucune release publiée";
        bool hasInstallable = _licenseService.NewestInstallableRelease(_claims, DateTimeOffset.UtcNow) is not null;
        UpdateText.Text = canUpdate
            ? $"Période de mises à jour active. Release annoncée : {lastVersion}. Les fichiers sont validés par manifeste signé et SHA-256."
            : hasInstallable
                ? $"Période de mises à jour terminée. Une release déjà acquise reste réinstallable ({lastVersion})."
                : "Période de mises à jour terminée. La version installée reste jouable.";
    }

    private void UpdateLicenseScopeText()
        => LicenseScopeText.Text = _claims is null ? "" : LicenseService.GetLicenseScopeLabel(_claims);

    private void UpdateGamePathText() => GamePathText.Text = _installedGameVerified ? $"Jeu installé et vérifié : {_gamePath}" : "Aucune installation de jeu vérifiée sur cet appareil.";

    private void UpdateButtons()
    {
        bool licensed = _claims?.CanPlay == true;
        PlayButton.IsEnabled = licensed && _installedGameVerified && IsInstalledGameValid();
        // When _claims is null, licensed is false and the null-forgiving call is short-circuited
        // away.
        UpdateButton.IsEnabled = licensed && _licenseService?.NewestInstallableRelease(_claims!, DateTimeOffset.UtcNow) is not null;
    }

    private void SetBusy(bool busy, string? status = null)
    {
        // Activation stays off whenever the config failed to load.
        ActivateButton.IsEnabled = !busy && _licenseService is not null;
        LicenseKeyBox.IsEnabled = !busy && _licenseService is not null;
        ChooseGameButton.IsEnabled = !busy;
        HappyCodeOption.IsEnabled = HappyCodeCppOption.IsEnabled = HappyCodeRustOption.IsEnabled = !busy;
        // Module boxes are disabled too, so the selection cannot change while work is running.
        foreach (var child in ModulesPanel.Children) ((UIElement)child).IsEnabled = !busy;
        PlayButton.IsEnabled = !busy && _claims?.CanPlay == true && _installedGameVerified && IsInstalledGameValid();
        UpdateButton.IsEnabled = !busy && _claims is not null && _licenseService?.NewestInstallableRelease(_claims, DateTimeOffset.UtcNow) is not null;
        // A null status keeps the current message.
        if (status is not null) StatusText.Text = status;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Both services are disposed when the window closes.
        _licenseService?.Dispose();
        _releaseInstaller?.Dispose();
        base.OnClosed(e);
    }

    private readonly string _optionsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardemexScienceLabs", "components.json");
    /// <summary>
    /// True while the code sets option boxes itself, so Option_Changed neither recurses nor saves.
    /// </summary>
    private bool _loadingOptions;
}
