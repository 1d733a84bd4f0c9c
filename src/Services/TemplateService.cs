using System.IO;
using System.Reflection;
using System.Text.Json;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

// Templates are pre-made shop setups: the whole price catalogue plus
// colours, brands, turnaround, discounts, storage, payment methods and
// WhatsApp wording. Shipped as embedded .json files and as shared exports
// the owner keeps on file.
//
// Applying NEVER touches anything where real money flows — orders, bills,
// customers, payment records — and it backs the database up first.
// Templates only fill in a shop that has no price list yet: once a shop
// has one, a template can't replace its prices.
public sealed class TemplateService
{
    // Template files are embedded from the project's Templates folder at
    // DorviNor.Desktop/Templates/*.json.
    private const string ResourcePrefix = "DorviNor.Desktop.Templates.";

    private readonly CatalogueService _catalogue;
    private readonly PresetService _presets;
    private readonly PosSettingsService _pos;
    private readonly StoreSettingsService _store;
    private readonly BackupService _backup;
    private readonly LicenceService _licence;

    public TemplateService(CatalogueService catalogue, PresetService presets, PosSettingsService pos, StoreSettingsService store, BackupService backup, LicenceService licence)
    {
        _catalogue = catalogue; _presets = presets; _pos = pos; _store = store; _backup = backup; _licence = licence;
    }

    // Name of the list the price-list master publishes.
    public const string FullName = "Full price list";

    // --- Built-in templates ---

    // The built-in template with the most items.
    public ShopTemplate? BuiltInFull()
        => List().Where(t => t.BuiltIn && t.ItemCount > 0)
            .OrderByDescending(t => t.ItemCount).FirstOrDefault();

    // The built-in template with no items: a blank starting point.
    public ShopTemplate? BuiltInEmpty()
        => List().FirstOrDefault(t => t.BuiltIn && t.ItemCount == 0);

    // The Full price list as last published to the server, or null when it
    // can't be had or holds no items.
    public async Task<ShopTemplate?> DownloadFullAsync()
    {
        var json = await _licence.DownloadFullTemplateAsync();
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var template = JsonSerializer.Deserialize<ShopTemplate>(json, JsonFileStore.Options);
            // A list without a catalogue or without items is treated the same as none at all.
            return template is { Catalogue: not null } && template.ItemCount > 0 ? template : null;
        }
        catch (Exception ex) { ErrorLog.Write("Full price list from the server", ex); return null; }
    }

    // --- The Master pricing plan ---

    /// <summary>
    /// Marks this PC as the price-list master. While on, every change to its
    /// price list is published to the server automatically.
    /// </summary>
    public static bool IsMaster
    {
        get
        {
            // An unreadable master file counts as off.
            try { return JsonFileStore.Read<MasterSetting>(MasterFile)?.On ?? false; }
            catch { return false; }
        }
    }

    public async Task SetMasterAsync(bool on)
    {
        await JsonFileStore.WriteAsync(MasterFile, new MasterSetting { On = on });
        if (on) SchedulePublish();
        Published?.Invoke();
    }

    /// <summary>When the list last reached the server (this session).</summary>
    public DateTime? LastPublishedAt { get; private set; }

    // What the last publish came to, for the pricing screens to show.
    public string LastPublishMessage { get; private set; } = "";

    // Raised when the master setting or a publish result changes. Pricing screens listen.
    public event Action? Published;

    private bool _autoStarted;
    private CancellationTokenSource? _publishDelay;
    private const string MasterFile = "template-master.json";

    // Watches the places a price list lives, and republishes shortly after
    // any of them change. The delay means a flurry of edits publishes once.
    public void StartAutoPublish()
    {
        // The flag keeps handlers from being attached twice, which would double every scheduled
        // publish.
        if (_autoStarted) return;
        _autoStarted = true;
        _catalogue.Changed += SchedulePublish;
        _presets.Changed += SchedulePublish;
        _pos.Changed += SchedulePublish;
        // Going into the master role should not need a restart or another save.
        SchedulePublish();
    }

    private void SchedulePublish()
    {
        // Leaving the master role makes later changes schedule nothing; a publish already waiting
        // still runs, but PublishNowAsync refuses it.
        if (!IsMaster) return;
        // Cancelling the earlier delay means only the last change in a 10-second run starts a
        // publish.
        _publishDelay?.Cancel();
        var wait = _publishDelay = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), wait.Token);
                await PublishNowAsync();
            }
            catch (TaskCanceledException) { }
            catch (Exception ex) { ErrorLog.Write("Publishing the Full price list", ex); }
        });
    }

    /// <summary>
    /// Sends this PC's current price list to the server now. Returns
    /// null when it reached the server, or why it didn't.
    /// </summary>
    public async Task<string?> PublishNowAsync()
    {
        if (!IsMaster) return Lang.T("This PC is not the price-list master.");
        // An empty price list is never published, so the server's copy is not replaced by an empty
        // one.
        var itemCount = _catalogue.Current.Categories.Sum(c => c.Items.Count);
        if (itemCount == 0)
        {
            LastPublishMessage = Lang.T("Not published: this PC's price list is empty.");
            Published?.Invoke();
            return LastPublishMessage;
        }
        // The Full price list is this PC's setup, taken with the default parts.
        var template = Snapshot(FullName,
            "DorviNor's complete laundry & dry-cleaning price list.",
            new TemplateApplyOptions());
        template.Icon = "📋";
        // MadeFrom is cleared so the published list does not carry this outlet's display name.
        template.MadeFrom = "";
        template.CreatedAt = DateTime.Now;
        var json = JsonSerializer.Serialize(template, JsonFileStore.Options);
        var problem = await _licence.PublishTemplateAsync(json);
        if (problem is null)
        {
            LastPublishedAt = DateTime.Now;
            LastPublishMessage = Lang.T("Published ✓ {0} items • {1} prices", template.ItemCount, template.PriceCount);
        }
        else LastPublishMessage = problem;
        Published?.Invoke();
        return problem;
    }

    // --- Exports on this PC ---

    public static string FolderPath => Path.Combine(JsonFileStore.DataFolder, "templates");

    // Built-in first, then the owner's own, each group by SortOrder then
    // name — one consistent order shown everywhere.
    public List<ShopTemplate> List()
    {
        var all = new List<ShopTemplate>();

        // --- Built-in: embedded inside the app, always works offline ---
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix) && n.EndsWith(".json")))
        {
            try
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                if (stream is null) continue;
                var template = JsonSerializer.Deserialize<ShopTemplate>(stream, JsonFileStore.Options);
                if (template is null || string.IsNullOrWhiteSpace(template.Name)) continue;
                template.BuiltIn = true;
                // Keys carry a "builtin:" or "file:" prefix, so a resource and a file with the
                // same name never share a key.
                template.Key = "builtin:" + resource.Substring(ResourcePrefix.Length);
                all.Add(template);
            }
            catch (Exception ex) { ErrorLog.Write("Template " + resource, ex); }
        }

        // --- Shared files on this PC ---
        if (Directory.Exists(FolderPath))
        {
            foreach (var file in Directory.GetFiles(FolderPath, "*.json"))
            {
                var template = ReadFile(file);
                if (template is null) continue;
                template.FilePath = file;
                template.Key = "file:" + file;
                all.Add(template);
            }
        }

        // Built-ins come first whatever their SortOrder; SortOrder and then Name decide the order
        // only within each group.
        return all
            .OrderBy(t => t.BuiltIn ? 0 : 1)
            .ThenBy(t => t.SortOrder)
            .ThenBy(t => t.Name)
            .ToList();
    }

    public ShopTemplate? Find(string? key)
        => List().FirstOrDefault(t => t.Key == key);

    private static ShopTemplate? ReadFile(string file)
    {
        try
        {
            var template = JsonSerializer.Deserialize<ShopTemplate>(File.ReadAllText(file), JsonFileStore.Options);
            // A file without a Name is treated as not a template, the same as one that fails to
            // parse.
            return template is null || string.IsNullOrWhiteSpace(template.Name) ? null : template;
        }
        catch (Exception ex) { ErrorLog.Write("Template file " + file, ex); return null; }
    }

    // --- Applying a template (owner-only; the caller requires that) ---

    /// <summary>
    /// Copies the chosen parts into this shop. Returns null or a message.
    /// Backs up first, and never touches money-flow data.
    /// </summary>
    public async Task<string?> ApplyAsync(ShopTemplate template, TemplateApplyOptions options, bool newShop = false)
    {
        // A shop that already has a price list must never be overwritten by a template.
        if (_catalogue.Current.Categories.Any(c => c.Items.Count > 0))
            return Lang.T("This shop already has a price list, so a template can't replace it. Change prices in Items & Pricing.");

        // Everything below replaces data. A backup taken first means the
        // previous state is one "Restore" away, whatever goes wrong.
        var (ok, error, _) = await _backup.CreateAsync("before template");
        // A failed backup stops the apply only when a catalogue file already exists; on a shop
        // with none the apply goes on without a backup.
        if (!ok && JsonFileStore.Exists("catalogue.json"))
            return Lang.T("Could not make a backup first: {0}", error ?? "");

        // Applying works on a deep copy, so the new ids and changed holidays and QR images below
        // never alter the template object the caller holds.
        var applied = Clone(template);

        // Each part separately — this is what makes "generic prices, my own
        // colours" possible: a template's price list is loaded, but this
        // shop keeps its own colours, brands, tags and rules. Colours and
        // brands come from the separate ColoursAndBrands option; the other
        // options cover price list, day-to-day rules, payments and messages.
        if (options.PriceList && applied.Catalogue is not null)
        {
            // New ids, then the whole catalogue is replaced.
            foreach (var category in applied.Catalogue.Categories)
            {
                // Fresh ids on every category, item and service mean applying the same template
                // twice never gives two records that share an id.
                category.Id = Guid.NewGuid();
                foreach (var item in category.Items)
                {
                    item.Id = Guid.NewGuid();
                    foreach (var service in item.Services) service.Id = Guid.NewGuid();
                }
            }

            // Each part saves on its own, so an error returned here or later leaves the parts
            // saved before it in place; the backup is the way back.
            var problem = await _catalogue.ReplaceAllAsync(applied.Catalogue.Categories);
            if (problem is not null) return problem;
        }

        if (options.ColoursAndBrands && applied.HasColoursAndBrands)
        {
            var problem = await _presets.ReplaceAsync(
                applied.StandardColoursAndBrands ? PresetLists.CreateDefaults() : applied.Presets);
            if (problem is not null) return problem;
        }

        // Shop rules, payments and WhatsApp messages live in PosSettings;
        // price list and colours/brands are separate files, replaced above.
        var pos = _pos.CloneCurrent();
        var changedPos = false;

        if (options.ShopRules)
        {
            if (applied.Turnaround is not null)
            {
                // Public holidays are outlet-specific, so a template never
                // imposes another shop's list — keep this PC's own.
                applied.Turnaround.Holidays = pos.Turnaround.Holidays;
                pos.Turnaround = applied.Turnaround;
                changedPos = true;
            }
            if (applied.Express is not null) { pos.Express = applied.Express; changedPos = true; }
            if (applied.Discounts is not null) { pos.Discounts = applied.Discounts; changedPos = true; }
            if (applied.Storage is not null) { pos.Storage = applied.Storage; changedPos = true; }
        }

        if (options.Payments && applied.Payments is not null)
        {
            // Methods are matched to this shop's own by id, then by name, and
            // keep this PC's own QR image when the template carries none.
            foreach (var arrived in applied.Payments.Methods)
            {
                // Matching by id first, then by name ignoring case, lets a method from another
                // shop keep this shop's QR image when its id differs but its name is the same.
                var existing = pos.Payments.Methods.FirstOrDefault(m => m.Id == arrived.Id)
                            ?? pos.Payments.Methods.FirstOrDefault(m => string.Equals(m.Name, arrived.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is not null && string.IsNullOrEmpty(arrived.QrImage))
                    arrived.QrImage = existing.QrImage;
            }
            // The whole payments block is then replaced, so methods this shop has and the template
            // lacks are dropped.
            pos.Payments = applied.Payments;
            changedPos = true;
        }

        if (options.WhatsApp)
        {
            // Merge rather than replace wholesale: a template carrying a few
            // messages must not strip the others a shop already has.
            // Matching arrivals (by Key) overwrite this shop's copy; ones it
            // never had are added.
            var arrivedMessages = applied.WhatsAppMessages;
            // A null or empty message list leaves this shop's messages as they are and does not
            // count as a change.
            if (arrivedMessages is { Count: > 0 })
            {
                foreach (var message in applied.WhatsAppMessages)
                {
                    var at = pos.WhatsApp.Messages.FindIndex(m => m.Key == message.Key);
                    if (at >= 0) pos.WhatsApp.Messages[at] = message;
                    else pos.WhatsApp.Messages.Add(message);
                }
                changedPos = true;
            }
        }

        // PosSettings is saved once, and only when some part changed it.
        if (changedPos)
        {
            var problem = await _pos.SaveAsync(pos);
            if (problem is not null) return problem;
        }

        return null;
    }

    // --- Exports and distribution ---

    // A template's contents, from this shop as it stands. Parts left
    // unchecked come out empty, so the same template is usable as a share
    // target — the owner sends a list, not their whole outlet.
    public ShopTemplate Snapshot(string name, string description, TemplateApplyOptions parts)
    {
        var cloned = _pos.CloneCurrent();
        var t = new ShopTemplate
        {
            Name = name.Trim(),
            Description = description.Trim(),
            Icon = "🏪",
            MadeFrom = _store.Current.DisplayName,
            CreatedAt = DateTime.Now,
            AppVersion = BackupService.AppVersion,
            Catalogue = parts.PriceList ? CloneJson(_catalogue.Current) : null,
            Presets = parts.ColoursAndBrands ? CloneJson(_presets.Current) : null,
        };
        if (parts.ShopRules)
        {
            t.Turnaround = cloned.Turnaround;
            // Turnaround is from a fresh clone, so clearing its holidays here does not touch this
            // PC's saved settings.
            t.Turnaround.Holidays = new(); // outlet-specific — don't ship them out
            t.Express = cloned.Express;
            t.Discounts = cloned.Discounts;
            t.Storage = cloned.Storage;
        }
        if (parts.Payments)
        {
            // Payment QR images are machine-specific, so they are never
            // shipped: the QR is re-added on the receiving shop.
            t.Payments = cloned.Payments;
            // QR images are blanked on the clone, so this PC keeps its own.
            foreach (var method in t.Payments.Methods) method.QrImage = "";
        }
        if (parts.WhatsApp) t.WhatsAppMessages = cloned.WhatsApp.Messages;
        return t;
    }

    /// <summary>Saves the current shop as a template file; returns its path.</summary>
    public async Task<(string? Problem, string? Path)> ExportAsync(string name, string description, TemplateApplyOptions parts)
    {
        if (string.IsNullOrWhiteSpace(name)) return (Lang.T("Give the template a name."), null);
        try
        {
            Directory.CreateDirectory(FolderPath);
            var file = UniqueFile(FolderPath, name);
            var json = JsonSerializer.Serialize(Snapshot(name, description, parts), JsonFileStore.Options);
            await File.WriteAllTextAsync(file, json, System.Text.Encoding.UTF8);
            return (null, file);
        }
        catch (Exception ex) { return (Lang.T("Save failed: {0}", ex.Message), null); }
    }

    /// <summary>Adds a shared template file to this PC's templates.</summary>
    public string? Import(string sourceFile)
    {
        var template = ReadFile(sourceFile);
        if (template is null) return Lang.T("This is not a DorviNor template file.");
        try
        {
            Directory.CreateDirectory(FolderPath);
            // The file is copied as it is, not re-saved, and given a name of its own so an
            // existing template is never overwritten.
            File.Copy(sourceFile, UniqueFile(FolderPath, template.Name));
            return null;
        }
        catch (Exception ex) { return Lang.T("Could not add the template: {0}", ex.Message); }
    }

    /// <summary>Removes one of this PC's own template files.</summary>
    public string? Delete(ShopTemplate template)
    {
        if (template.BuiltIn || template.FilePath is null) return Lang.T("Built-in templates can't be deleted.");
        try { File.Delete(template.FilePath); return null; }
        catch (Exception ex) { return Lang.T("Could not delete: {0}", ex.Message); }
    }

    // --- Distribution: the built-in list that ships with the app ---

    /// <summary>
    /// Writes this shop's setup as a built-in template — a file committed to
    /// the project's Templates folder, which is what every copy of the app
    /// ships. Owner-only and dev machines only; it changes what future
    /// shops start from.
    /// </summary>
    public async Task<string?> SaveBuiltInAsync(string name, string description, int sortOrder, TemplateApplyOptions parts)
    {
        if (!AuthService.DeveloperModeAvailable) return Lang.T("Only available when running from Visual Studio.");
        if (string.IsNullOrWhiteSpace(name)) return Lang.T("Give the template a name.");
        var folder = ProjectFolder();
        if (folder is null) return Lang.T("Project folder not found.");
        try
        {
            var dir = Path.Combine(folder, "Templates");
            Directory.CreateDirectory(dir);
            var template = Snapshot(name, description, parts);
            template.SortOrder = sortOrder;
            // Built-ins ship with the app, so they must never show which
            // outlet they were cut from.
            template.MadeFrom = "";
            var json = JsonSerializer.Serialize(template, JsonFileStore.Options);
            // Unlike exports, a built-in with the same slug replaces the file already there.
            await File.WriteAllTextAsync(Path.Combine(dir, Slug(name) + ".json"), json, System.Text.Encoding.UTF8);
            return null;
        }
        catch (Exception ex) { return Lang.T("Save failed: {0}", ex.Message); }
    }

    // --- Helpers ---

    private static string? ProjectFolder()
    {
        // The search goes up from the program folder until it finds the project file, and gives up
        // at the drive root.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "DorviNor.Desktop.csproj"))) return dir.FullName;
        }
        return null;
    }

    private static string Slug(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in name.Trim().ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        // Runs of characters that are not letters or digits become one dash, trimmed at both ends:
        // "Dry & Wet Shop" becomes "dry-wet-shop".
        var slug = string.Join("-", sb.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
        // A name with no letters or digits becomes "template"; longer slugs are cut to 50
        // characters.
        return slug.Length == 0 ? "template" : slug[..Math.Min(slug.Length, 50)];
    }

    // Two shops may share a display name; the file on disk is what makes a
    // template unique. A matching name gets a numbered file rather than
    // replacing the other one.
    private static string UniqueFile(string folder, string name)
    {
        var slug = Slug(name);
        var path = Path.Combine(folder, slug + ".json");
        var i = 2;
        while (File.Exists(path)) path = Path.Combine(folder, $"{slug}-{i++}.json");
        return path;
    }

    private static ShopTemplate Clone(ShopTemplate t)
        => CloneJson(t);

    private static T CloneJson<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonFileStore.Options), JsonFileStore.Options)!;

    private sealed class MasterSetting
    {
        public bool On { get; set; }
    }
}
