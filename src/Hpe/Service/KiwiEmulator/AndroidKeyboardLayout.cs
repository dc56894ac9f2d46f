/*
 * Translates a Windows keyboard layout identifier into an Android keyboard layout name, and from
 * that into a coarse protocol enum. A static table of known layouts is indexed once by identifier
 * into a dictionary while the class's static fields initialize. GetKeyboardLayout reads that
 * dictionary and falls back to the US English layout when the id is unknown or its entry has no
 * Android layout. GetKeyboardLayoutEnum works on that string result, and
 * GetKnownKeyboardLayoutCount counts the indexed entries that have an Android layout. No method
 * changes the table or the dictionary after initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Every member is static, so callers use the class without creating an instance, and no
    /// per-instance state exists.
    /// </summary>
    class AndroidKeyboardLayout
    {
        /// <summary>
        /// Declared ahead of the table and dictionary fields because static field initializers run
        /// in textual order, and the dictionary builder logs duplicate ids through this logger
        /// while the class is initializing.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Table of keyboard layouts we know about taken from https://docs.microsoft.com/en-us/globalization/windows-keyboard-layouts
        /// Checked against the registry on Win 11
        /// </summary>
        private static readonly List<KeyboardLayout> _supportedKeyboardLayouts =
new List<KeyboardLayout>()
{
    new KeyboardLayout("Albanian (QWERTZ)", 0x041C, "keyboard_layout_german"),
    new KeyboardLayout("Arabic (101)", 0x0401, "keyboard_layout_arabic"),
    new KeyboardLayout("Arabic (102)", 0x10401 /* 0x0401 with first nibble switched */),
    new KeyboardLayout("Arabic (102) (AZERTY)", 0x20401 /* 0x0401 with first nibble switched */, "keyboard_layout_french"),
    new KeyboardLayout("Armenian Eastern", 0x042B),
    new KeyboardLayout("Armenian Phonetic", 0x0002042B),
    new KeyboardLayout("Armenian Typewriter", 0x0003042B),
    new KeyboardLayout("Armenian Western", 0x0001042B),
    new KeyboardLayout("Assamese - Inscript", 0x044D),
    new KeyboardLayout("Azerbaijani Cyrillic", 0x082C),
    new KeyboardLayout("Azerbaijani (Standard)", 0x042C, "keyboard_layout_azerbaijani"),
    new KeyboardLayout("Bangla (Bangladesh)", 0x0445),
    new KeyboardLayout("Bangla (India)", 0x00020445),
    new KeyboardLayout("Bangla (India - Legacy)", 0x00010445),
    new KeyboardLayout("Bashkir", 0x046D),

    new KeyboardLayout("Belarusian", 0x0423, "keyboard_layout_belarusian"),
    new KeyboardLayout("Belgian (Comma)", 0x0001080C, "keyboard_layout_belgian"),
    new KeyboardLayout("Belgian (Period)", 0x00000813, "keyboard_layout_belgian"),
    new KeyboardLayout("Belgian French", 0x0000080C, "keyboard_layout_belgian"),

    new KeyboardLayout("Bosnian Cyrillic", 0x201A),
    new KeyboardLayout("Buginese", 0x000B0C00),
    new KeyboardLayout("Bulgarian", 0x00030402, "keyboard_layout_bulgarian"),
    new KeyboardLayout("Bulgarian (Latin)", 0x00010402, "keyboard_layout_bulgarian"),
    new KeyboardLayout("Bulgarian (phonetic layout)", 0x00020402, "keyboard_layout_bulgarian_phonetic"),
    new KeyboardLayout("Bulgarian (phonetic traditional)", 0x00040402, "keyboard_layout_bulgarian_phonetic"),
    new KeyboardLayout("Bulgarian (Typewriter)", 0x402, "keyboard_layout_bulgarian"),

    // Canadian French (Standard)
    new KeyboardLayout("Canadian French", 0x00001009, "keyboard_layout_french_ca"),
    new KeyboardLayout("Canadian French (Legacy)", 0x00000C0C, "keyboard_layout_french_ca"),
    new KeyboardLayout("Canadian Multilingual Standard", 0x00011009, "keyboard_layout_french_ca"),
    new KeyboardLayout("Central Atlas Tamazight (Latin)", 0x085F),
    new KeyboardLayout("Central Atlas Tamazight (Tifinagh)", 0x105F),
    new KeyboardLayout("Cherokee", 0x045C),
    new KeyboardLayout("Cherokee Phonetic", 0x0001045C),

    new KeyboardLayout("Chinese (Simplified) - US Keyboard", 0x0804, "keyboard_layout_english_us"),
    new KeyboardLayout("Chinese (Traditional) - US Keyboard", 0x0404, "keyboard_layout_english_us"),
    new KeyboardLayout("Chinese (Traditional, Hong Kong S.A.R.)", 0x0C04, "keyboard_layout_english_us"),
    new KeyboardLayout("Chinese (Traditional Macao S.A.R.) US Keyboard", 0x1404, "keyboard_layout_english_us"),
    new KeyboardLayout("Chinese (Simplified, Singapore) - US keyboard", 0x1004, "keyboard_layout_english_us"),
    new KeyboardLayout("Croatian", 0x041A, "keyboard_layout_croatian_and_slovenian"),
    new KeyboardLayout("Czech", 0x00000405, "keyboard_layout_czech"),
    new KeyboardLayout("Czech (QWERTY)", 0x00010405, "keyboard_layout_czech_qwerty"),
    new KeyboardLayout("Czech Programmers", 0x00020405, "keyboard_layout_czech"),

    new KeyboardLayout("Danish", 0x0406, "keyboard_layout_danish"),
    new KeyboardLayout("Devanagari-INSCRIPT", 0x0439),
    new KeyboardLayout("Divehi Phonetic", 0x0465),
    new KeyboardLayout("Divehi Typewriter", 0x00010465),
    new KeyboardLayout("Dutch", 0x0413),
    new KeyboardLayout("Dzongkha", 0x00000C51),

    new KeyboardLayout("Estonian", 0x0425, "keyboard_layout_estonian"),
    new KeyboardLayout("Faeroese", 0x0438),
    new KeyboardLayout("Finnish", 0x040B, "keyboard_layout_finnish"),
    new KeyboardLayout("Finnish with Sami", 0x0001083B, "keyboard_layout_finnish"),

    new KeyboardLayout("French", 0x040C, "keyboard_layout_french"),
    new KeyboardLayout("French - Swiss", 0x0000100C, "keyboard_layout_swiss_french"),
    new KeyboardLayout("Futhark", 0x00120C00),
    new KeyboardLayout("Gaelic", 0x00011809),
    new KeyboardLayout("Georgian", 0x00000437, "keyboard_layout_georgian"),
    new KeyboardLayout("Georgian (Ergonomic)", 0x00020437, "keyboard_layout_georgian"),
    new KeyboardLayout("Georgian (QWERTY)", 0x00010437, "keyboard_layout_georgian"),
    new KeyboardLayout("Georgian Ministry of Education and Science Schools", 0x00030437, "keyboard_layout_georgian"),
    new KeyboardLayout("Georgian (Old Alphabets)", 0x00040437),
    new KeyboardLayout("German", 0x0407, "keyboard_layout_german"),
    new KeyboardLayout("German (IBM)", 0x00010407, "keyboard_layout_german"),
    new KeyboardLayout("German - Swiss", 0x00000807, "keyboard_layout_swiss_german"),
    new KeyboardLayout("Gothic", 0x000C0C00),

    new KeyboardLayout("Greek", 0x00000408, "keyboard_layout_greek"),
    new KeyboardLayout("Greek (220)", 0x00010408, "keyboard_layout_greek"),
    new KeyboardLayout("Greek (220) Latin", 0x00030408, "keyboard_layout_greek"),
    new KeyboardLayout("Greek (319)", 0x00020408, "keyboard_layout_greek"),
    new KeyboardLayout("Greek (319) Latin", 0x00040408, "keyboard_layout_greek"),
    new KeyboardLayout("Greek Latin", 0x00050408, "keyboard_layout_greek"),
    new KeyboardLayout("Greenlandic", 0x046F),
    new KeyboardLayout("Guarani", 0x00000474),
    new KeyboardLayout("Gujarati ", 0x0447),
    new KeyboardLayout("Hausa", 0x00000468),
    new KeyboardLayout("Hawaiian", 0x00000475),
    new KeyboardLayout("Hebrew", 0x0002040D, "keyboard_layout_hebrew"),
    new KeyboardLayout("Hindi Traditional", 0x00010439),
    new KeyboardLayout("Hungarian", 0x0000040E, "keyboard_layout_hungarian"),
    new KeyboardLayout("Hungarian 101-key", 0x0001040E, "keyboard_layout_hungarian"),
    new KeyboardLayout("Icelandic", 0x0000040F, "keyboard_layout_icelandic"),
    new KeyboardLayout("Igbo", 0x00000470),

    new KeyboardLayout("India", 0x00004009, "keyboard_layout_english_uk"),

    new KeyboardLayout("Inuktitut (Latin)", 0x0000085D),
    new KeyboardLayout("Inuktitut (Naqittaut)", 0x0001045D),
    new KeyboardLayout("Irish", 0x00001809),
    new KeyboardLayout("Italian", 0x00000410, "keyboard_layout_italian"),
    new KeyboardLayout("Italian (142)", 0x00010410, "keyboard_layout_italian"),
    new KeyboardLayout("Japanese", 0x00000411),
    new KeyboardLayout("Javanese", 0x00110C00),
    new KeyboardLayout("Kannada", 0x0000044B),
    new KeyboardLayout("Kazakh", 0x0000043F),
    new KeyboardLayout("Khmer", 0x00000453),
    new KeyboardLayout("Khmer (NIDA)", 0x00010453),
    new KeyboardLayout("Korean", 0x00000412),
    new KeyboardLayout("Kyrgyz Cyrillic", 0x00000440),
    new KeyboardLayout("Lao", 0x00000454),
    new KeyboardLayout("Latin American", 0x0000080A, "keyboard_layout_spanish"),
    new KeyboardLayout("Latvian (Legacy)", 0x00010426, "keyboard_layout_latvian_qwerty"),
    new KeyboardLayout("Latvian (Standard)", 0x00020426 /* This is called 'QWERTY' on the layout, odd */),
    new KeyboardLayout("Lisu (Basic)", 0x00070C00),
    new KeyboardLayout("Lisu (Standard)", 0x00080C00),
    new KeyboardLayout("Lithuanian", 0x00010427, "keyboard_layout_lithuanian"),
    new KeyboardLayout("Lithuanian IBM", 0x00000427, "keyboard_layout_lithuanian"),
    new KeyboardLayout("Lithuanian Standard", 0x00020427, "keyboard_layout_lithuanian"),
    new KeyboardLayout("Luxembourgish", 0x0000046E),

    new KeyboardLayout("Macedonian (FYROM)", 0x0000042F),
    new KeyboardLayout("Macedonian (FYROM) - Standard", 0x0001042F),

    new KeyboardLayout("Malayalam", 0x0000044C),

    new KeyboardLayout("Maltese 47-Key", 0x0000043A),
    new KeyboardLayout("Maltese 48-Key", 0x0001043A),
    new KeyboardLayout("Maori", 0x00000481),
    new KeyboardLayout("Marathi", 0x0000044E),
    new KeyboardLayout("Mongolian Cyrillic", 0x00000450),
    new KeyboardLayout("Mongolian (Mongolian Script - Legacy)", 0x00000850),

    new KeyboardLayout("Traditional Mongolian (Standard)", 0x00010850, "keyboard_layout_mongolian"),
    new KeyboardLayout("Mongolian (Mongolian Script - Standard)", 0x00020850, "keyboard_layout_mongolian"),
    
    new KeyboardLayout("Myanmar", 0x00010C00),
    new KeyboardLayout("N'Ko", 0x00090C00),
    new KeyboardLayout("Nepali", 0x00000461),

    new KeyboardLayout("New Tai Lue", 0x00020C00),

    new KeyboardLayout("Norwegian", 0x00000414, "keyboard_layout_norwegian"),
    new KeyboardLayout("Norwegian with Sami", 0x0000043B, "keyboard_layout_norwegian"),
    new KeyboardLayout("Odia", 0x00000448),
    new KeyboardLayout("Ol Chiki", 0x000D0C00),
    new KeyboardLayout("Osmanya", 0x000E0C00),
    new KeyboardLayout("Pashto (Afghanistan)", 0x00000463),

    new KeyboardLayout("Persian", 0x00000429, "keyboard_layout_persian"),
    new KeyboardLayout("Persian (Standard)", 0x00050429, "keyboard_layout_persian"),

    new KeyboardLayout("Phags-pa", 0x000A0C00),

    new KeyboardLayout("Polish (214)", 0x00010415, "keyboard_layout_polish"),
    new KeyboardLayout("Polish (Programmers)", 0x00000415, "keyboard_layout_polish"),

    new KeyboardLayout("Portuguese", 0x00000816, "keyboard_layout_portuguese"),
    new KeyboardLayout("Portuguese (Brazilian ABNT)", 0x00000416, "keyboard_layout_brazilian"),
    new KeyboardLayout("Portuguese (Brazilian ABNT2)", 0x00010416, "keyboard_layout_brazilian"),
    new KeyboardLayout("Punjabi", 0x00000446),
    new KeyboardLayout("Romanian (Legacy)", 0x00000418),
    new KeyboardLayout("Romanian (Standard)", 0x00010418),
    new KeyboardLayout("Romanian (Programmers)", 0x00020418),

    new KeyboardLayout("Russian", 0x00000419, "keyboard_layout_russian"),
    new KeyboardLayout("Russian - Mnemonic", 0x00020419),
    new KeyboardLayout("Russian (Typewriter)", 0x00010419, "keyboard_layout_russian"),

    new KeyboardLayout("Sakha", 0x00000485),

    new KeyboardLayout("Serbian (Cyrillic)", 0x00000C1A),
    new KeyboardLayout("Serbian (Latin)", 0x0000081A),
    new KeyboardLayout("Sesotho sa Leboa", 0x0000046C),
    new KeyboardLayout("Setswana", 0x00000432),
    new KeyboardLayout("Sinhala", 0x0000045B),
    new KeyboardLayout("Sinhala - wij 9", 0x0001045B),
    new KeyboardLayout("Slovak", 0x0000041B, "keyboard_layout_slovak"),
    new KeyboardLayout("Slovak (QWERTY)", 0x0001041B, "keyboard_layout_slovak"),
    new KeyboardLayout("Slovenian", 0x00000424, "keyboard_layout_croatian_and_slovenian"),
    new KeyboardLayout("Sora", 0x00100C00),
    new KeyboardLayout("Sorbian Extended", 0x0001042E),
    new KeyboardLayout("Sorbian Standard", 0x0002042E),
    new KeyboardLayout("Sorbian Standard (legacy)", 0x0000042E),

    new KeyboardLayout("Spanish", 0x0000040A, "keyboard_layout_spanish"),
    new KeyboardLayout("Spanish Variation", 0x0001040A, "keyboard_layout_spanish"),

    new KeyboardLayout("Swedish", 0x0000041D, "keyboard_layout_swedish"),
    new KeyboardLayout("Swedish with Sami", 0x0000083B, "keyboard_layout_swedish"),
    new KeyboardLayout("Syriac", 0x0000045A),
    new KeyboardLayout("Syriac Phonetic", 0x0001045A),
    new KeyboardLayout("Tai Le", 0x00030C00),
    new KeyboardLayout("Tajik", 0x00000428),
    new KeyboardLayout("Tamil", 0x00000449),
    new KeyboardLayout("Tatar", 0x00010444),
    new KeyboardLayout("Tatar (Legacy)", 0x00000444),
    new KeyboardLayout("Telugu", 0x0000044A),
    new KeyboardLayout("Thai Kedmanee", 0x0000041E),
    new KeyboardLayout("Thai Kedmanee (non-ShiftLock)", 0x0002041E),
    new KeyboardLayout("Thai Pattachote", 0x0001041E),
    new KeyboardLayout("Thai Pattachote (non-ShiftLock)", 0x0003041E),
    new KeyboardLayout("Tibetan (China - Standard)", 0x00010451),
    new KeyboardLayout("Tibetan (China - Legacy)", 0x00000451),
    new KeyboardLayout("Tifinagh (Basic)", 0x00050C00),
    new KeyboardLayout("Tifinagh (Full)", 0x00060C00),
    new KeyboardLayout("Turkish F", 0x0001041F, "keyboard_layout_turkish_f"),
    new KeyboardLayout("Turkish Q", 0x0000041F, "keyboard_layout_turkish"),
    new KeyboardLayout("Turkmen", 0x00000442),
    new KeyboardLayout("Ukrainian", 0x00000422, "keyboard_layout_ukrainian"),
    new KeyboardLayout("Ukrainian (Enhanced)", 0x00020422, "keyboard_layout_ukrainian"),

    new KeyboardLayout("United Kingdom", 0x00000809, "keyboard_layout_english_uk"),
    new KeyboardLayout("United Kingdom (Extended)", 0x00000452, "keyboard_layout_english_uk"),
    
    new KeyboardLayout("United States - Dvorak", 0x00010409, "keyboard_layout_english_us_dvorak"),
    // The default QWERTY keyboard.
    new KeyboardLayout("United States - English", 0x00000409, "keyboard_layout_english_us"),
    new KeyboardLayout("United States - International", 0x00020409, "keyboard_layout_english_us_intl"),

    new KeyboardLayout("Urdu", 0x00000420),
    new KeyboardLayout("Uyghur", 0x00010480),
    new KeyboardLayout("Uyghur (Legacy)", 0x00000480),
    new KeyboardLayout("Uzbek Cyrillic", 0x00000843),
    new KeyboardLayout("Vietnamese", 0x0000042A),
    new KeyboardLayout("Wolof", 0x00000488),
    new KeyboardLayout("Yoruba", 0x0000046A),
};

        /// <summary>
        /// Built from _supportedKeyboardLayouts during static initialization, which only works
        /// because the list is declared above this field; moving this declaration above the list
        /// would make the builder enumerate a null list and fail the type initializer. Keys are the
        /// full layout ids, so 0x0401 and 0x10401 are separate entries.
        /// </summary>
        private static readonly Dictionary<int, KeyboardLayout> _languageCodeToAndroidKeyboardLayout =
            GetLanguageCodeToKeyboardLayoutDictionary();

        /// <summary>
        /// Returned whenever a lookup fails or the matched entry has no Android layout; it is the
        /// same string as the "United States - English" entry, so GetKeyboardLayoutEnum sends it to
        /// the KMEnUs default case.
        /// </summary>
        private const string DefaultAndroidKeyboardLayout = "keyboard_layout_english_us";

        /// <summary>
        /// Returns a dictionary by computing the layout ID of each known keyboard layout, and using that
        /// as a key to fetch the Android keyboard layout.
        /// This is to make lookup at runtime faster, because otherwise we would have to iterate this list
        /// maybe 150 times or more to find the correct layout.  Better to use a dictionary
        /// </summary>
        /// <returns></returns>
        private static Dictionary<int, KeyboardLayout> GetLanguageCodeToKeyboardLayoutDictionary()
        {
            // Holds the first entry seen for each layout id; later entries with the same id are
            // never stored.
            var dict = new Dictionary<int, KeyboardLayout>();
            // Walks the table in declaration order, so the order of the list decides which entry
            // wins when two share an id.
            foreach (var keyboardLayout in _supportedKeyboardLayouts)
            {
                // A repeated id is only logged and skipped, not thrown, so a duplicate in the
                // table cannot stop the class from initializing; the warning names both the
                // skipped entry and the one already stored.
                if (dict.TryGetValue(keyboardLayout.LayoutId, out KeyboardLayout entry))
                {
                    _log.Warn(
                        $"{keyboardLayout.Name} conflicts with another layout with the same id",
                        $"({entry.Name})!");
                }
                else
                    dict[keyboardLayout.LayoutId] = keyboardLayout;
            }

            // Entries without an Android layout are stored too, so a lookup can tell a
            // known-but-unsupported id from an id that is missing altogether.
            return dict;
        }

        /// <summary>
        /// Takes the full Windows layout id, including any variant bits above the low 16, and
        /// always returns a non-null Android layout string. For example 0x00010409 yields
        /// "keyboard_layout_english_us_dvorak", 0x0000042B (Armenian Eastern) matches but has no
        /// Android layout so yields the default, and an id absent from the table also yields the
        /// default.
        /// </summary>
        public static string GetKeyboardLayout(int keyboardLayoutId)
        {
            // An exact match on the whole id is required; no fallback to the low 16 bits is
            // attempted, so an unlisted variant such as 0x00030409 is treated as unknown even
            // though 0x0409 is listed.
            if (_languageCodeToAndroidKeyboardLayout.TryGetValue(keyboardLayoutId, out var entry))
            {
                // Only entries built with a non-null Android layout pass this check.
                if (entry.IsSupported())
                {
                    // The X4 format pads to at least four hex digits but does not truncate, so
                    // 0x409 logs as 0409 and 0x10409 logs as 10409.
                    _log.Info($"Found supported keyboard layout {entry.Name} for {keyboardLayoutId:X4}.");
                    return entry.AndroidLayout;
                }
                // Control falls through to the shared default return below instead of returning
                // here.
                _log.Warn(
                        $"Keyboard layout {keyboardLayoutId:X4} does not have a supported Android layout.",
                        $"Defaulting to English/QWERTY");
            }
            else
            {
                // Reached for ids that have no table entry at all, which is logged separately from
                // the unsupported case above.
                _log.Warn(
                    $"Failed to find an entry for keyboard layout {keyboardLayoutId:X4}. Defaulting to",
                    $"English/QWERTY");
            }
            // Single exit for both failure paths, so both the unknown and the unsupported case
            // produce the same US English string.
            return DefaultAndroidKeyboardLayout;
        }

        // We have 3 entries - kEnUs, kFrGe, and kDeGe under access_info.proto
        // Here we map from the Android keyboard layout string into the corresponding Enum.
        public static Google.Hpe.Shared.V1.KeyboardLayout GetKeyboardLayoutEnum(int keyboardLayoutId)
        {
            // Going through the string lookup means the enum choice inherits its fallbacks: an
            // unknown or unsupported id becomes "keyboard_layout_english_us" and lands in the
            // default case.
            var androidKeyboardLayout = GetKeyboardLayout(keyboardLayoutId);
            // Only the Android strings listed below pick a non-US value; every other layout
            // string, including close relatives such as "keyboard_layout_swiss_french",
            // "keyboard_layout_swiss_german" and "keyboard_layout_czech_qwerty", returns KMEnUs.
            switch (androidKeyboardLayout)
            {
                // Belgian ids such as 0x0000080C and the French 0x040C both resolve to KMEnFr, as
                // does "Arabic (102) (AZERTY)" at 0x20401, since its table entry uses the French
                // Android layout.
                case "keyboard_layout_belgian":
                case "keyboard_layout_french":
                    return Google.Hpe.Shared.V1.KeyboardLayout.KMEnFr;
                // Croatian, Slovenian, Czech, German and Hungarian layout strings all resolve to
                // KMEnGe; "Albanian (QWERTZ)" at 0x041C also lands here because its entry uses the
                // German Android layout.
                case "keyboard_layout_croatian_and_slovenian":
                case "keyboard_layout_czech":
                case "keyboard_layout_german":
                case "keyboard_layout_hungarian":
                    return Google.Hpe.Shared.V1.KeyboardLayout.KMEnGe;
                // Covers every other string, including the default returned for unknown ids, so
                // this method never throws for an unmatched layout.
                default:
                    return Google.Hpe.Shared.V1.KeyboardLayout.KMEnUs;
            }
        }

        /// <summary>
        /// Reports how many distinct layout ids resolve to a real Android layout.
        /// </summary>
        public static int GetKnownKeyboardLayoutCount()
        {
            // Counts over the dictionary rather than the raw list, so an entry skipped as a
            // duplicate id during indexing is not counted, and entries without an Android layout
            // are excluded.
            return _languageCodeToAndroidKeyboardLayout.Values.Count(layout => layout.IsSupported());
        }


        /// <summary>
        /// Simple structure containing a display name, Windows locale and corresponding Android keyboard layout.
        /// Not all Windows keyboards are supported, so Android layout can be null in an instance.  If that
        /// is the case, we default to the Android default QWERTY.
        /// </summary>
        protected readonly struct KeyboardLayout
        {
            /// <summary>
            /// Display name used only in log messages and duplicate warnings; lookups never match
            /// on it.
            /// </summary>
            public string Name { get; }
            /// <summary>
            /// Full Windows layout id; the low 16 bits hold the language part and any higher bits
            /// pick a variant, as in 0x0409 versus 0x00010409 for US English and US Dvorak. This
            /// value is the dictionary key.
            /// </summary>
            public int LayoutId { get; }
            /// <summary>
            /// Android layout resource name, or null when the Windows layout has no Android
            /// counterpart.
            /// </summary>
            public string AndroidLayout { get; }

            /// <summary>
            /// The Android layout parameter defaults to null, so table entries written with only a
            /// name and an id are unsupported.
            /// </summary>
            public KeyboardLayout(string name, int layoutId, string androidLayout = null)
            {
                Name = name;
                LayoutId = layoutId;
                AndroidLayout = androidLayout;
            }

            /// <summary>
            /// The sole test of whether a lookup may return this entry's Android layout instead of
            /// the default; GetKeyboardLayout and GetKnownKeyboardLayoutCount both rely on it.
            /// </summary>
            public bool IsSupported()
            {
                // A default-valued struct, such as the out value from a failed TryGetValue, also
                // has a null Android layout, so it reports as unsupported.
                return AndroidLayout != null;
            }
        }
    }
}
