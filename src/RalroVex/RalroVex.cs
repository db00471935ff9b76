/*
 * Keeps interface text in Ukrainian, Russian or English, re-renders open windows when the language
 * changes, and loads and saves connection profiles. Initialize fills the translation table from an
 * embedded resource; until it runs the table is empty and text passes through unchanged. Bind and
 * Options store each element's source text in attached properties, and Attach subscribes a window
 * to Changed, so every later Set re-translates the window from those stored sources.
 * ConnectionProfile checks its addresses and fingerprint in the constructor, which Read calls
 * after checking the file, and Data and Save write the format that Read accepts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace RalroVex {

    public static class Localizer {
        /// <summary>
        /// Keyed by the Russian source text; each value is a dictionary from language code to
        /// translated text.
        /// </summary>
        static Dictionary<string, object> translations = new Dictionary<string, object>();
        static string current = "uk";
        static bool persist;
        /// <summary>
        /// Collects untranslated strings that contain Cyrillic letters, but only while TrackMissing
        /// is true.
        /// </summary>
        public static readonly HashSet<string> Missing = new HashSet<string>();
        public static bool TrackMissing = false;
        public static readonly string[] Codes = new[]{"uk","ru","en"};
        /// <summary>
        /// Holds the untranslated source text, so switching language always translates the original
        /// and never text that was already translated.
        /// </summary>
        static readonly DependencyProperty OriginalProperty = DependencyProperty.RegisterAttached("Original", typeof(string), typeof(Localizer), new PropertyMetadata(null));
        static readonly DependencyProperty OptionsProperty = DependencyProperty.RegisterAttached("Options", typeof(string[]), typeof(Localizer), new PropertyMetadata(null));
        public static event EventHandler Changed;
        public static string Current { get { return current; } }
        /// <summary>
        /// Only "uk" and "en" are mapped explicitly; every other value, including "ru", gives
        /// ru-RU.
        /// </summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(current == "uk" ? "uk-UA" : current == "en" ? "en-US" : "ru-RU"); } }

        public static void Initialize(bool savePreferences, string language = null) {
            persist = savePreferences;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Localization")) {
                if (s == null) throw new InvalidOperationException("Missing localization resource.");
                using (var reader = new StreamReader(s)) translations = Json.Read(reader.ReadToEnd());
            }
            // A language passed in wins over the saved preference. An unreadable or malformed file
            // leaves language null, which the next step turns into "uk".
            if (language == null && persist) {
                try { String path = PreferencePath(); if (File.Exists(path)) language = Json.GetString(Json.Read(File.ReadAllText(path)), "language"); }
                catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
            }
            current = Codes.Contains(language) ? language : "uk";
            // Only the calling thread's cultures change, so this should run on the UI thread.
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
        }
        static string PreferencePath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaRiaCRMCommercial", "preferences.json");
        }
        public static void Set(string language) {
            // Unknown codes and the current language are ignored, so Changed never fires for a
            // no-op.
            if (!Codes.Contains(language) || language == current) return;
            current = language;
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
            if (persist) try {
                string path = PreferencePath();
                // Creates the folder first so the first save works on a fresh profile; write
                // failures are swallowed and only the saved preference is lost.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Json.Write(Json.Obj("language", language)));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (Changed != null) Changed(null, EventArgs.Empty);
        }

        public static string Translate(string value) {
            // Russian is the source language, so its text is returned as is without a lookup.
            if (string.IsNullOrEmpty(value) || current == "ru") return value;
            object row; if (translations.TryGetValue(value, out row)) return Convert.ToString(((Dictionary<string, object>)row)[current]);
            // Strips the window-title suffix, translates the rest and appends the suffix again
            // unchanged.
            if (value.EndsWith(" — BelvaRia CRM WIN", StringComparison.Ordinal)) return Translate(value.Substring(0, value.Length - " — BelvaRia CRM WIN".Length)) + " — BelvaRia CRM WIN";
            // Multi-line text is translated line by line, so each line can match its own entry.
            if (value.IndexOf('\n') >= 0) return string.Join("\n", value.Split('\n').Select(Translate));
            foreach (KeyValuePair<string, object> pair in translations) {
                if (pair.Key.IndexOf("{0}", StringComparison.Ordinal) >= 0) {
                    string pattern = "^" + Regex.Escape(pair.Key);
                    // Each {0}..{3} placeholder becomes a lazy named group. A key "A {0} B {1}"
                    // matches "A 5 B 7" with p0="5", p1="7", and p2 and p3 empty. The first
                    // matching key in enumeration order wins.
                    for (int i = 0; i < 4; i++) pattern = pattern.Replace(Regex.Escape("{" + i + "}"), "(?<p" + i + ">.*?)");
                    Match m = Regex.Match(value, pattern + "$", RegexOptions.Singleline);
                    if (m.Success) {
                        object[] p = Enumerable.Range(0, 4).Select(i => (object)m.Groups["p" + i].Value).ToArray();
                        // A placeholder in «» quotes marks a captured name that is itself
                        // translatable, so every captured value is translated recursively.
                        if (pair.Key.Contains("«{0}»")) for (int i = 0; i < p.Length; i++) p[i] = Translate((string)p[i]);
                        return string.Format(Culture, Convert.ToString(((Dictionary<string, object>)pair.Value)[current]), p);
                    }
                }
            }
            if (TrackMissing && Regex.IsMatch(value, @"[А-Яа-яЁё]")) Missing.Add(value);
            return value;
        }
        public static void Bind(DependencyObject target, string source) { target.SetValue(OriginalProperty, source); Apply(target); }
        /// <summary>
        /// Keeps the source items so that Apply can rebuild the translated list later. Items are
        /// translated with the language current at this call.
        /// </summary>
        public static void Options(ComboBox box, IEnumerable<string> source, int selected = 0) { box.SetValue(OptionsProperty, source.ToArray()); box.ItemsSource = source.Select(Translate).ToArray(); box.SelectedIndex = selected; }
        public static ComboBox Picker() {
            // Item order must match Codes (uk, ru, en), because the selected index is used
            // directly as an index into Codes.
            ComboBox picker = new ComboBox { Width = 130, Height = 35, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0), ItemsSource = new[] { "Українська", "Русский", "English" }, SelectedIndex = Array.IndexOf(Codes, current), ToolTip = "Українська / Русский / English" };
            // An index of -1 while the selection is cleared is skipped.
            picker.SelectionChanged += delegate { if (picker.SelectedIndex >= 0) Set(Codes[picker.SelectedIndex]); };
            return picker;
        }
        static void Apply(DependencyObject target) {
            string original = (string)target.GetValue(OriginalProperty);
            if (original != null) {
                if (target is Window) ((Window)target).Title = Translate(original);
                else if (target is TextBlock) ((TextBlock)target).Text = Translate(original);
                else if (target is Button) ((Button)target).Content = Translate(original);
                else if (target is DataGridColumn) ((DataGridColumn)target).Header = Translate(original);
            }
            ComboBox box = target as ComboBox;
            // Rebuilding ItemsSource clears the selection, so the index is saved and put back.
            if (box != null) { string[] source = (string[])box.GetValue(OptionsProperty); if (source != null) { int selected = box.SelectedIndex; box.ItemsSource = source.Select(Translate).ToArray(); box.SelectedIndex = selected; } }
            DataGrid grid = target as DataGrid;
            // Columns are visited here explicitly rather than through the logical-tree walk.
            if (grid != null) foreach (DataGridColumn column in grid.Columns) Apply(column);
        }
        static void Walk(DependencyObject target) { Apply(target); foreach (object child in LogicalTreeHelper.GetChildren(target)) { DependencyObject dependency = child as DependencyObject; if (dependency != null) Walk(dependency); } }
        /// <summary>
        /// Unsubscribing on Closed stops the static event from keeping closed windows alive and
        /// re-walking them. The first walk translates the window straight away.
        /// </summary>
        public static void Attach(Window window) { EventHandler update = delegate { Walk(window); }; Changed += update; window.Closed += delegate { Changed -= update; }; Walk(window); }
        public static int EntryCount { get { return translations.Count; } }
    }

    /// <summary>Ссылка подключения: адрес и закрепленный отпечаток сервера.</summary>
    public sealed class ConnectionProfile {
        public string Address, Fingerprint;
        /// <summary>
        /// Always starts with Address, followed by the extra addresses, after normalising and
        /// removing duplicates.
        /// </summary>
        public string[] Addresses;
        public ConnectionProfile(string address, string fingerprint, IEnumerable<string> addresses) {
            Address = new Api(address, "").Address; Fingerprint = Network.Pin(fingerprint);
            // The fingerprint must have 64 characters, the length of a SHA-256 digest in hex.
            if (!Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || Fingerprint.Length != 64) throw new Exception("Файл подключения должен содержать HTTPS-адрес и отпечаток сервера.");
            // Duplicates are compared without case, so an extra address that equals the primary
            // one is dropped and the primary stays first.
            Addresses = (new[] { Address }).Concat(addresses ?? new string[0]).Select(a => new Api(a, "").Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Applies the limit after duplicates are removed. A primary address plus 32 distinct
            // extras gives 33 and throws.
            if (Addresses.Length > 32 || Addresses.Any(a => !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) throw new Exception("Некорректные адреса в файле подключения.");
        }
        public Dictionary<string, object> Data() { return Json.Obj("format", "BelvaRia CRM WIN connection", "version", 1, "address", Address, "addresses", Addresses, "certificateSha256", Fingerprint); }
        public static ConnectionProfile Read(string file) {
            // The size is checked before the file is read, so a huge file is never loaded into
            // memory.
            if (new FileInfo(file).Length > 16384) throw new Exception("Файл подключения слишком большой.");
            Dictionary<string, object> value = Json.Read(File.ReadAllText(file));
            if (Json.GetString(value, "format") != "BelvaRia CRM WIN connection" || Json.GetLong(value, "version") != 1L) throw new Exception("Неизвестный формат файла подключения.");
            List<string> addresses = new List<string>(); object raw;
            if (value.TryGetValue("addresses", out raw)) {
                // A string is also IEnumerable (of characters), so it is rejected explicitly.
                IEnumerable many = raw as IEnumerable; if (many == null || raw is string) throw new Exception("Некорректные адреса в файле подключения.");
                // Stops at the 33rd entry, before the constructor's own limit of 32 is checked.
                foreach (object item in many) { if (!(item is string) || addresses.Count >= 32) throw new Exception("Некорректные адреса в файле подключения."); addresses.Add((string)item); }
            }
            return new ConnectionProfile(Json.GetString(value, "address"), Json.GetString(value, "certificateSha256"), addresses);
        }
        public void Save(string file) { File.WriteAllText(file, Json.Write(Data())); }
    }
}
