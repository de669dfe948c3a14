/*
 * Translates the Spanish text shown in the application's WPF windows into the current language and
 * restores it when the language returns to "es". A pass walks a window's visual tree and collects
 * text from text blocks, runs, string content, headers, titles, tooltips and automation
 * properties. It looks each text up in a shared cache that is seeded from an embedded JSON catalog
 * per language, posts the misses to the backend's /api/translate in batches, and writes the
 * results back onto the elements. Each element keeps its source and last written text, so later
 * passes can tell their own writes from text the app changed. Attached windows are re-scanned on a
 * timer.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Windows.Threading;

namespace Ralvedor.UI.Next.Services;

public static class TranslationService
{
    /// <summary>
    /// Per-element state, keyed by kind of text. A ConditionalWeakTable does not keep the element
    /// alive, so the state goes away with the element.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, State> States = new();
    /// <summary>
    /// Keys are target + "\x01" + source text, for example "en\x01Guardar". Ordinal comparison
    /// means case or spacing differences give separate entries. Every access takes lock(Cache).
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Records each target whose catalog load was attempted, even when the load produced nothing.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Catalogs =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CatalogGate = new();
    /// <summary>
    /// Lets only one backend translation pass run at a time. Callers that waited then recheck the
    /// cache instead of requesting the same texts again.
    /// </summary>
    private static readonly SemaphoreSlim TranslateGate = new(1, 1);
    /// <summary>
    /// Serializes whole window passes across all windows, so two passes never write the same
    /// elements at once.
    /// </summary>
    private static readonly SemaphoreSlim ApplyGate = new(1, 1);
    /// <summary>
    /// A request that exceeds 25 seconds throws, and the per-batch catch absorbs it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Matches hexadecimal strings of 16 or more digits, which are left untranslated.
    /// </summary>
    private static readonly Regex HashLike = new(
        "^[0-9A-Fa-f]{16,}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches values made only of digits, spaces and . , : % + -, such as "12:30" or "45 %".
    /// </summary>
    private static readonly Regex NumberLike = new(
        "^[\\d\\s.,:%+\\-]+$",
        RegexOptions.Compiled);
    /// <summary>
    /// Holds each window's timer while the window is open.
    /// </summary>
    private static readonly List<DispatcherTimer> Timers = [];

    public static string CurrentLanguage { get; private set; } = "es";
    public static bool IsSpanish => string.Equals(CurrentLanguage, "es", StringComparison.OrdinalIgnoreCase);
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Sets the language without saving settings or retranslating any window.
    /// </summary>
    public static void Initialize(string language)
    {
        CurrentLanguage = LanguageCatalog.Get(language).Code;
    }

    /// <summary>
    /// The order matters. The language is set and saved first, listeners are told, and only then
    /// are windows retranslated, so every pass reads the new CurrentLanguage. The owner gets one
    /// more pass after the others.
    /// </summary>
    public static async Task SetLanguageAsync(string? code, Window? owner = null)
    {
        LanguageOption selected = LanguageCatalog.Get(code);
        CurrentLanguage = selected.Code;
        App.Settings.Language = selected.Code;
        App.SaveSettings();
        LanguageChanged?.Invoke(null, EventArgs.Empty);
        await TranslateAllWindowsAsync();
        if (owner is not null)
        {
            await TranslateWindowAsync(owner);
        }
    }

    /// <summary>
    /// Loads the catalog for a target at most once. Spanish needs none because it is the source
    /// text.
    /// </summary>
    private static void EnsureCatalog(string target)
    {
        if (IsSpanishTarget(target))
        {
            return;
        }

        // CatalogGate is always taken before Cache and never the other way round.
        lock (CatalogGate)
        {
            if (Catalogs.ContainsKey(target))
            {
                return;
            }

            Dictionary<string, string> catalog = new(StringComparer.Ordinal);
            try
            {
                Uri uri = new(
                    $"pack://application:,,,/Assets/i18n/{target}.json",
                    UriKind.Absolute);
                StreamResourceInfo? resource = Application.GetResourceStream(uri);
                if (resource is not null)
                {
                    using StreamReader reader = new(resource.Stream, Encoding.UTF8);
                    // The resource must be a flat JSON object mapping Spanish source text to
                    // translated text.
                    Dictionary<string, string>? parsed = JsonSerializer.Deserialize<
                        Dictionary<string, string>>(reader.ReadToEnd());
                    if (parsed is not null)
                    {
                        foreach ((string key, string value) in parsed)
                        {
                            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                            {
                                catalog[key] = value;
                            }
                        }
                    }
                }
            }
            catch
            {
                // A missing or corrupt catalog isn't fatal; texts are then
                // translated through the backend instead.
            }

            // An empty catalog is still stored, so a missing or broken file is not read again on
            // every call.
            Catalogs[target] = catalog;
            lock (Cache)
            {
                foreach ((string key, string value) in catalog)
                {
                    // Catalog entries overwrite any cached value for the same key.
                    Cache[target + "\x01" + key] = value;
                }
            }
        }
    }

    /// <summary>
    /// Resolves one text from the cache, then from the backend through TranslateManyAsync. It
    /// returns the input unchanged if the text is blank, the target is Spanish, the text is
    /// skipped, or no non-blank translation arrives. The text is used untrimmed as the key.
    /// </summary>
    public static async Task<string> TranslateTextAsync(string text, string? target = null)
    {
        target ??= CurrentLanguage;
        if (string.IsNullOrWhiteSpace(text) || IsSpanishTarget(target) || ShouldSkip(text))
        {
            return text;
        }

        EnsureCatalog(target);
        string cacheKey = target + "\x01" + text;
        lock (Cache)
        {
            if (Cache.TryGetValue(cacheKey, out string? cached))
            {
                return cached;
            }
        }

        string[] translated = await TranslateManyAsync([text], target);
        return translated.Length > 0 && !string.IsNullOrWhiteSpace(translated[0]) ? translated[0] : text;
    }

    /// <summary>
    /// This lookup is synchronous and never calls the backend. A text missing from the catalog or
    /// earlier results comes back unchanged.
    /// </summary>
    public static string TextFor(string? language, string text)
    {
        LanguageOption selected = LanguageCatalog.Get(language);
        if (IsSpanishTarget(selected.Code) || ShouldSkip(text))
        {
            return text;
        }

        EnsureCatalog(selected.Code);
        lock (Cache)
        {
            return Cache.TryGetValue(
                selected.Code + "\x01" + text,
                out string? translated) ? translated : text;
        }
    }

    /// <summary>
    /// Works like TextFor for the current language, for callers that cannot await.
    /// </summary>
    public static string TranslateCached(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || IsSpanish || ShouldSkip(text))
        {
            return text;
        }

        EnsureCatalog(CurrentLanguage);
        lock (Cache)
        {
            return Cache.TryGetValue(CurrentLanguage + "\x01" + text, out string? translated)
                ? translated
                : text;
        }
    }

    /// <summary>
    /// Returns one result per input, in input order. Cached texts are filled in first and each
    /// missing text is requested once. Any text the backend fails to translate keeps its original
    /// value.
    /// </summary>
    public static async Task<string[]> TranslateManyAsync(IEnumerable<string> texts, string target)
    {
        string[] values = [.. texts];
        if (values.Length == 0 || IsSpanishTarget(target))
        {
            return values;
        }

        EnsureCatalog(target);
        string[] result = new string[values.Length];
        List<string> missing = [];
        lock (Cache)
        {
            for (int index = 0; index < values.Length; index++)
            {
                string cacheKey = target + "\x01" + values[index];
                if (Cache.TryGetValue(cacheKey, out string? cached))
                {
                    result[index] = cached;
                }
                else
                {
                    result[index] = values[index];
                    // Removes duplicates so a text that appears several times is requested only
                    // once.
                    if (!missing.Contains(values[index], StringComparer.Ordinal))
                    {
                        missing.Add(values[index]);
                    }
                }
            }
        }

        if (missing.Count == 0)
        {
            return result;
        }

        await TranslateGate.WaitAsync();
        try
        {
            // Another caller may have cached some texts while this one waited on TranslateGate, so
            // only the texts still missing are sent.
            List<string> toRequest = [];
            lock (Cache)
            {
                foreach (string missingValue in missing)
                {
                    if (!Cache.ContainsKey(target + "\x01" + missingValue))
                    {
                        toRequest.Add(missingValue);
                    }
                }
            }

            // Groups the requests into batches of at most 30 texts and 1,800 characters.
            foreach (List<string> batch in Batch(toRequest, maxItems: 30, maxChars: 1_800))
            {
                try
                {
                    // The body looks like {"target":"en","texts":[...]}. The response is expected
                    // to hold a "translations" array in the same order as the texts.
                    string body = JsonSerializer.Serialize(new { target, texts = batch });
                    using HttpRequestMessage request = new(
                        HttpMethod.Post,
                        App.Backend.BaseUrl.TrimEnd('/') + "/api/translate")
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    };
                    using HttpResponseMessage response = await Http
                        .SendAsync(request)
                        .ConfigureAwait(false);
                    // A failed status skips only this batch; the remaining batches are still sent.
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    using JsonDocument document = JsonDocument.Parse(
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!document.RootElement.TryGetProperty("translations", out JsonElement translationsElement) ||
                        translationsElement.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    // Null array items become empty strings, which are then not cached.
                    string[] translated = [.. translationsElement.EnumerateArray().Select(
                        item => item.GetString() ?? "")];
                    lock (Cache)
                    {
                        // Pairs texts and translations by index. If the response is shorter, the
                        // extra texts stay untranslated, and blank results stay uncached so they
                        // are requested again next time.
                        for (int index = 0; index < batch.Count && index < translated.Length; index++)
                        {
                            if (!string.IsNullOrWhiteSpace(translated[index]))
                            {
                                Cache[target + "\x01" + batch[index]] = translated[index];
                            }
                        }
                    }
                }
                catch
                {
                    // Language switching must remain responsive even if the
                    // translation backend is unavailable; originals remain visible.
                }
            }
        }
        finally
        {
            TranslateGate.Release();
        }

        // Reads the cache again, which picks up values stored by this call or by a concurrent one.
        lock (Cache)
        {
            for (int index = 0; index < values.Length; index++)
            {
                string cacheKey = target + "\x01" + values[index];
                if (Cache.TryGetValue(cacheKey, out string? cached))
                {
                    result[index] = cached;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Translates the window once it is loaded and then every 3 seconds while the language is not
    /// Spanish. The repeat picks up texts added or changed after loading. Attaching the same window
    /// twice creates two timers.
    /// </summary>
    public static void Attach(Window window)
    {
        window.Loaded += async (_, _) => await TranslateWindowAsync(window);
        DispatcherTimer timer = new(DispatcherPriority.Background, window.Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        timer.Tick += async (_, _) =>
        {
            if (!IsSpanish)
            {
                await TranslateWindowAsync(window);
            }
        };
        timer.Start();
        Timers.Add(timer);
        window.Closed += (_, _) =>
        {
            timer.Stop();
            Timers.Remove(timer);
        };
    }

    /// <summary>
    /// Windows are processed one after another, and each pass waits its turn on ApplyGate.
    /// </summary>
    public static async Task TranslateAllWindowsAsync()
    {
        if (Application.Current is null)
        {
            return;
        }

        foreach (object item in Application.Current.Windows)
        {
            if (item is Window window)
            {
                await TranslateWindowAsync(window);
            }
        }
    }

    /// <summary>
    /// Skips windows that are not loaded yet. Cached translations are applied at once, and the rest
    /// after the backend answers.
    /// </summary>
    public static async Task TranslateWindowAsync(Window window)
    {
        if (window is null || !window.IsLoaded)
        {
            return;
        }

        await ApplyGate.WaitAsync();
        try
        {
            List<Item> items = [];
            Collect(window, items);
            if (items.Count == 0)
            {
                return;
            }

            // The target is captured once. If CurrentLanguage changes during the await, the
            // CurrentLanguage checks below stop stale results from being written; the pass for the
            // new language handles the window.
            string target = CurrentLanguage;
            // Each distinct text is looked up once, even if several elements show it.
            string[] originals = items.Select(item => item.Original)
                .Distinct(StringComparer.Ordinal).ToArray();
            LogCollected(target, originals);
            EnsureCatalog(target);

            Dictionary<string, string> map = new(StringComparer.Ordinal);
            List<string> missing = [];
            lock (Cache)
            {
                foreach (string original in originals)
                {
                    if (Cache.TryGetValue(target + "\x01" + original, out string? translated))
                    {
                        map[original] = translated;
                    }
                    else
                    {
                        missing.Add(original);
                    }
                }
            }

            if (string.Equals(CurrentLanguage, target, StringComparison.OrdinalIgnoreCase))
            {
                ApplyMap(items, map, target);
            }

            if (missing.Count > 0)
            {
                // TranslateManyAsync returns the original for any text it could not translate, so
                // every missing key gets a value in the map.
                string[] translated = await TranslateManyAsync(missing, target);
                for (int index = 0; index < missing.Count; index++)
                {
                    map[missing[index]] = translated[index];
                }
            }

            if (string.Equals(CurrentLanguage, target, StringComparison.OrdinalIgnoreCase))
            {
                ApplyMap(items, map, target);
            }
        }
        finally
        {
            ApplyGate.Release();
        }
    }

    /// <summary>
    /// Records the source text and its translation for each item, then writes the translation, or
    /// the source text when the target is Spanish. Storing Translated is what lets Add recognize
    /// this value as its own on the next pass.
    /// </summary>
    private static void ApplyMap(
        IEnumerable<Item> items,
        IReadOnlyDictionary<string, string> map,
        string target)
    {
        bool returningToOriginal = IsSpanishTarget(target);
        foreach (Item item in items)
        {
            // The entry may already exist from Add, but it is created here too so applying never
            // depends on that.
            State state = States.GetOrCreateValue(item.Owner);
            if (!state.Entries.TryGetValue(item.Kind, out Entry? entry))
            {
                entry = new Entry();
                state.Entries[item.Kind] = entry;
            }

            entry.Original = item.Original;
            entry.Translated = map.TryGetValue(item.Original, out string? translated) ? translated : item.Original;
            string value = returningToOriginal ? entry.Original : entry.Translated;
            Apply(item, value);
        }
    }

    /// <summary>
    /// The kind string selects the property to write. If the owner is not the type that kind
    /// expects, nothing is written. SetCurrentValue changes the shown value while leaving any
    /// binding on the property in place.
    /// </summary>
    private static void Apply(Item item, string value)
    {
        switch (item.Kind)
        {
            case "text" when item.Owner is TextBlock text:
                text.SetCurrentValue(TextBlock.TextProperty, value);
                break;
            case "run" when item.Owner is Run run:
                run.SetCurrentValue(Run.TextProperty, value);
                break;
            case "content" when item.Owner is ContentControl content:
                content.SetCurrentValue(ContentControl.ContentProperty, value);
                break;
            case "header" when item.Owner is HeaderedContentControl header:
                header.SetCurrentValue(HeaderedContentControl.HeaderProperty, value);
                break;
            case "title" when item.Owner is Window window:
                window.SetCurrentValue(Window.TitleProperty, value);
                break;
            case "tooltip" when item.Owner is FrameworkElement element:
                element.SetCurrentValue(FrameworkElement.ToolTipProperty, value);
                break;
            case "automation-name":
                if (item.Owner is not null)
                {
                    AutomationProperties.SetName(item.Owner, value);
                }

                break;
            case "automation-help":
                if (item.Owner is not null)
                {
                    AutomationProperties.SetHelpText(item.Owner, value);
                }

                break;
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first from root. A node tagged "no-i18n", or one below such a
    /// node, is skipped together with its whole subtree.
    /// </summary>
    private static void Collect(DependencyObject root, List<Item> items)
    {
        if (root is not (Visual or Visual3D or Window))
        {
            return;
        }

        if (root is FrameworkElement element && IsExcluded(element))
        {
            return;
        }

        switch (root)
        {
            // Only the Title is collected for a window, because this case matches before the
            // ContentControl case below.
            case Window window:
                Add(window, "title", window.Title, items);
                break;
            // Each direct Run is translated on its own, so formatting is kept. Runs nested inside
            // other inlines are not reached.
            case TextBlock text when text.Inlines.Count > 0:
                foreach (Run run in text.Inlines.OfType<Run>())
                {
                    Add(run, "run", run.Text, items);
                }

                break;
            case TextBlock text:
                Add(text, "text", text.Text, items);
                break;
            case Run run:
                Add(run, "run", run.Text, items);
                break;
            // This must come before the ContentControl case, since HeaderedContentControl derives
            // from it. As a result, a header control's own string Content is not collected.
            case HeaderedContentControl header when header.Header is string headerText:
                Add(header, "header", headerText, items);
                break;
            case ContentControl content when content.Content is string contentText:
                Add(content, "content", contentText, items);
                break;
        }

        // Tooltips and automation text are collected for every framework element, whatever the
        // switch above matched.
        if (root is FrameworkElement frameworkElement)
        {
            if (frameworkElement.ToolTip is string tooltip)
            {
                Add(frameworkElement, "tooltip", tooltip, items);
            }

            string automationName = AutomationProperties.GetName(frameworkElement);
            if (!string.IsNullOrWhiteSpace(automationName))
            {
                Add(frameworkElement, "automation-name", automationName, items);
            }

            string automationHelp = AutomationProperties.GetHelpText(frameworkElement);
            if (!string.IsNullOrWhiteSpace(automationHelp))
            {
                Add(frameworkElement, "automation-help", automationHelp, items);
            }
        }

        int childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < childrenCount; index++)
        {
            Collect(VisualTreeHelper.GetChild(root, index), items);
        }
    }

    /// <summary>
    /// Records one text for the owner and kind, and decides which source text to translate.
    /// </summary>
    private static void Add(
        DependencyObject owner,
        string kind,
        string? text,
        List<Item> items)
    {
        if (string.IsNullOrWhiteSpace(text) || ShouldSkip(text))
        {
            return;
        }

        State state = States.GetOrCreateValue(owner);
        if (!state.Entries.TryGetValue(kind, out Entry? entry))
        {
            entry = new Entry();
            state.Entries[kind] = entry;
        }

        // If the shown text equals the last value this service wrote, the stored source text
        // stays. For example, a button shows "Save", which was translated from "Guardar", so
        // "Guardar" is kept. Any other text is treated as new source text, for example "Cancelar"
        // set by the app.
        string current = text.Trim();
        if (!string.Equals(entry.Translated, current, StringComparison.Ordinal))
        {
            entry.Original = current;
            entry.Translated = "";
        }

        if (string.IsNullOrWhiteSpace(entry.Original))
        {
            return;
        }

        // Trimmed text is used, so an applied value loses any surrounding whitespace.
        items.Add(new Item(owner, kind, entry.Original));
    }

    /// <summary>
    /// Climbs through visual parents, and through logical parents for nodes that are not visuals,
    /// until it reaches the top. Any ancestor whose Tag is "no-i18n" (any case) excludes the
    /// element.
    /// </summary>
    private static bool IsExcluded(FrameworkElement element)
    {
        DependencyObject? current = element;
        while (current is not null)
        {
            if (current is FrameworkElement framework &&
                framework.Tag is string tag &&
                string.Equals(tag, "no-i18n", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            current = ParentOf(current);
        }

        return false;
    }

    private static DependencyObject? ParentOf(DependencyObject element)
    {
        if (element is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(element);
        }

        return LogicalTreeHelper.GetParent(element);
    }

    /// <summary>
    /// Leaves text untranslated when it has fewer than 2 characters or no letters, is a URL, is hex
    /// or number-like, or is a short code of up to 3 letters or digits such as "OK" or "A1". The
    /// application's own name is also left as it is.
    /// </summary>
    private static bool ShouldSkip(string text)
    {
        string value = text.Trim();
        if (value.Length < 2 || !value.Any(char.IsLetter))
        {
            return true;
        }

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (HashLike.IsMatch(value) || NumberLike.IsMatch(value))
        {
            return true;
        }

        if (value.Length <= 3 && value.All(character => char.IsLetterOrDigit(character)))
        {
            return true;
        }

        return string.Equals(value, "Ralvedor", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "RALVEDOR", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("Ralvedor Next", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSpanishTarget(string target) =>
        string.Equals(target, "es", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fills batches greedily. An item that would push a non-empty batch past either limit starts a
    /// new batch, so lengths 1000 then 900 give two batches. A single item longer than 1,800
    /// characters still goes out alone.
    /// </summary>
    private static IEnumerable<List<string>> Batch(
        IReadOnlyList<string> values,
        int maxItems,
        int maxChars)
    {
        List<string> current = [];
        int chars = 0;
        foreach (string value in values)
        {
            if (current.Count > 0 &&
                (current.Count >= maxItems || chars + value.Length > maxChars))
            {
                yield return current;
                current = [];
                chars = 0;
            }

            current.Add(value);
            chars += value.Length;
        }

        if (current.Count > 0)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Appends each pass's target, text count and texts to translation.log in an app folder under
    /// local application data. Line breaks in a text are replaced with spaces so each text stays on
    /// one line.
    /// </summary>
    private static void LogCollected(string target, IReadOnlyList<string> originals)
    {
        // Diagnostic log, written only when RALVEDOR_I18N_DEBUG=1 is set.
        if (!string.Equals(
                Environment.GetEnvironmentVariable("RALVEDOR_I18N_DEBUG"),
                "1",
                StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvedor");
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "translation.log");
            FileInfo info = new(path);
            // Past 1 MiB the log is moved to ".1", replacing any older copy, and a fresh log is
            // started. Logging failures are ignored.
            if (info.Exists && info.Length > 1_048_576)
            {
                File.Move(path, path + ".1", true);
            }

            using StreamWriter writer = new(path, append: true, Encoding.UTF8);
            writer.WriteLine(
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " -> " + target + " (" + originals.Count + ")");
            foreach (string original in originals)
            {
                writer.WriteLine("  [" + original.Replace("\r", " ").Replace("\n", " ") + "]");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Source text and last written text for one element and kind. Add compares the shown text
    /// against Translated.
    /// </summary>
    private sealed class Entry
    {
        public string Original { get; set; } = "";
        public string Translated { get; set; } = "";
    }

    private sealed class State
    {
        /// <summary>
        /// One entry per kind, so a single element can keep separate state for its content, tooltip
        /// and automation name.
        /// </summary>
        public Dictionary<string, Entry> Entries { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One collected text. Original is the source text to look up, not necessarily the text
    /// currently shown.
    /// </summary>
    private sealed record Item(
        DependencyObject Owner,
        string Kind,
        string Original);
}
