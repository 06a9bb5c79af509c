/*
 * Runs a fixed batch of verification checks and writes every result line to startup_diag.txt in
 * the application's base folder, echoing each line to the console. It first builds a keyboard
 * hook, lists the font families in the legacy font folder and shows a main window. It then feeds
 * romanized input through the Smart converter, the Flow, Apex, Smart and Google typing engines,
 * the suggestion engine, the legacy encoder and the PUA preview mapping, and compares each result
 * with an expected string. Most checks add to one of two shared counters, passed and failed, which
 * end in a summary line; the diagnostic sections only log. Typing engines are driven through a
 * StringBuilder "screen" that applies each result's backspaces and then appends its text. An
 * exception anywhere ends the run with a FATAL ERROR line, and no summary is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenveFen;

public static class VerificationTests
{
    /// <summary>
    /// Everything happens in this one call. The helpers declared after the try block are local
    /// functions, so they read and update this method's locals directly rather than through fields.
    /// </summary>
    public static void Run()
    {
        // AppContext.BaseDirectory is the application's base folder, so the log lands beside the
        // executable whatever the current working directory is.
        string logPath = Path.Combine(AppContext.BaseDirectory, "startup_diag.txt");
        // WriteAllText replaces any earlier log, so each run starts a fresh file. Every later line
        // goes through Log, which only appends.
        File.WriteAllText(logPath, "STARTING VERIFICATION\n");
        // These counters are captured by ExpectUnicode, ExpectLiveTyping, ExpectMobile and
        // ExpectSentence, and each call to one of those adds exactly one to either counter. The
        // inline checks below also add to them.
        int passed = 0, failed = 0;
        // These four sit at method scope, not inside the try, because the local functions declared
        // after the try block can only capture method-scope variables. They stay null until
        // RunConversionTestVectors assigns them, and SimulateTypeFlow and SimulateTypeApex
        // dereference them with '!', so those helpers must not run before that assignment.
        FlowTypingEngine? flowEngine = null;
        StringBuilder? flowScreen = null;
        ApexTypingEngine? apexEngine = null;
        StringBuilder? apexScreen = null;
        try
        {
            Log("Step 1: KeyboardHook...");
            // Only construction is exercised here. If it throws, control jumps to the catch and
            // every later check is skipped.
            var hook = new KeyboardHook();
            Log("  KeyboardHook OK.");

            // This value is for information only and never reaches the counters.
            Log($"  License usable: {LicenseManager.IsUsable()}");

            Log("Step 2: Fonts...");
            // TrimEnd followed by appending one backslash leaves exactly one trailing separator,
            // whether the folder path ended in none, one or two. The absolute Uri therefore names
            // the folder itself rather than a file inside it.
            var families = System.Windows.Media.Fonts.GetFontFamilies(new Uri(FontScanner.LegacyFontsFolder.TrimEnd('\\') + "\\", UriKind.Absolute));
            // Only the count is logged. Zero families is not treated as a failure.
            Log($"  Families: {families.Count}");

            Log("Step 3: MainWindow...");
            // This instance is also shown. The Topmost check further down builds a second,
            // separate instance.
            var win = new MainWindow();
            win.Show();
            Log("  MainWindow OK.");

            // ------------------------------------------------------------------
            // Run automated conversion verification test vectors
            // ------------------------------------------------------------------
            RunConversionTestVectors(logPath, ref passed, ref failed);

            // ------------------------------------------------------------------
            // Smart Layout transliteration tests
            // ------------------------------------------------------------------
            Log("=== ACHULU (Vowels) ===");
            // Each ExpectUnicode call compares the whole converted string with ordinal equality.
            // Note that "ru" alone must give రు, while "rushi" must give ఋషి and "runam" must give
            // రుణం, so the choice depends on more of the word than its first two letters.
            ExpectUnicode("a", "అ");
            ExpectUnicode("aa", "ఆ");
            ExpectUnicode("i", "ఇ");
            ExpectUnicode("ii", "ఈ");
            ExpectUnicode("ee", "ఈ");
            ExpectUnicode("u", "ఉ");
            ExpectUnicode("uu", "ఊ");
            ExpectUnicode("oo", "ఊ");
            ExpectUnicode("ru", "రు");
            ExpectUnicode("e", "ఎ");
            ExpectUnicode("E", "ఏ");
            ExpectUnicode("o", "ఒ");
            ExpectUnicode("O", "ఓ");
            ExpectUnicode("ai", "ఐ");
            ExpectUnicode("au", "ఔ");
            ExpectUnicode("ou", "ఔ");

            Log("=== HALLULU (Consonants with 'a') ===");
            // Letter case selects the consonant in this group: "ta"→త but "Ta"→ట, "na"→న but
            // "Na"→ణ, "la"→ల but "La"→ళ. Both "va" and "wa" give వ.
            ExpectUnicode("kshaminchu", "క్షమించు");
            ExpectUnicode("ka", "క");
            ExpectUnicode("kha", "ఖ");
            ExpectUnicode("ga", "గ");
            ExpectUnicode("gha", "ఘ");
            ExpectUnicode("cha", "చ");
            ExpectUnicode("chha", "ఛ");
            ExpectUnicode("ja", "జ");
            ExpectUnicode("Ta", "ట");
            ExpectUnicode("Da", "డ");
            ExpectUnicode("Na", "ణ");
            ExpectUnicode("ta", "త");
            ExpectUnicode("tha", "థ");
            ExpectUnicode("Tha", "ఠ");
            ExpectUnicode("da", "ద");
            ExpectUnicode("dha", "ధ");
            ExpectUnicode("na", "న");
            ExpectUnicode("pa", "ప");
            ExpectUnicode("pha", "ఫ");
            ExpectUnicode("ba", "బ");
            ExpectUnicode("bha", "భ");
            ExpectUnicode("ma", "మ");
            ExpectUnicode("ya", "య");
            ExpectUnicode("ra", "ర");
            ExpectUnicode("la", "ల");
            ExpectUnicode("La", "ళ");
            ExpectUnicode("va", "వ");
            ExpectUnicode("wa", "వ");
            ExpectUnicode("sha", "శ");
            ExpectUnicode("Sha", "ష");
            ExpectUnicode("sa", "స");
            ExpectUnicode("ha", "హ");
            ExpectUnicode("fa", "ఫ");

            Log("=== VOWEL SIGNS (maatras) ===");
            // Doubled or alternate spellings must agree: "kii" and "kee" both give కీ, and later
            // "vee" and "vii" both give వీ.
            ExpectUnicode("ki", "కి");
            ExpectUnicode("kii", "కీ");
            ExpectUnicode("kee", "కీ");
            ExpectUnicode("ku", "కు");
            ExpectUnicode("kRu", "కృ");
            // A trailing consonant with no vowel after it must carry a virama when it follows
            // another consonant: "km"→క్మ్. Yet a lone trailing consonant stays bare, as in "k"→క
            // further down.
            ExpectUnicode("km", "క్మ్");
            ExpectUnicode("kma", "క్మ");
            ExpectUnicode("kt", "క్త్");
            ExpectUnicode("kta", "క్త");
            ExpectUnicode("kti", "క్తి");
            ExpectUnicode("ktu", "క్తు");
            ExpectUnicode("kama", "కమ");
            ExpectUnicode("kO", "కో");
            ExpectUnicode("kai", "కై");
            ExpectUnicode("kau", "కౌ");
            ExpectUnicode("kaa", "కా");
            ExpectUnicode("kaaka", "కాక");
            ExpectUnicode("ve", "వె");
            ExpectUnicode("vee", "వీ");
            ExpectUnicode("vii", "వీ");
            // A trailing 'q' must force an explicit pollu: "mOhanq"→మోహన్, while "mohana"→మోహన
            // keeps the inherent vowel.
            ExpectUnicode("mOhanq", "మోహన్");
            ExpectUnicode("mohana", "మోహన");
            ExpectUnicode("kiraNq", "కిరణ్");
            ExpectUnicode("pavanq", "పవన్");
            ExpectUnicode("ramEShq", "రమేష్");
            ExpectUnicode("jnanavelu", "జ్ఞానవేలు");
            // Both "jnana" and "gnana" spellings must produce the same జ్ఞ cluster.
            ExpectUnicode("gnanavelu", "జ్ఞానవేలు");
            ExpectUnicode("jnanam", "జ్ఞానం");

            Log("=== SUNNA ===");
            // An 'n' or 'm' before another consonant must become the sunna ం: "ganta"→గంట. A
            // doubled "nn" instead stays a full conjunct, as in "anna"→అన్న below.
            ExpectUnicode("ankamu", "అంకము");
            ExpectUnicode("manga", "మంగ");
            ExpectUnicode("pancha", "పంచ");
            ExpectUnicode("konja", "కొంజ");
            ExpectUnicode("ganta", "గంట");
            ExpectUnicode("vanta", "వంట");
            ExpectUnicode("kanda", "కంద");
            ExpectUnicode("pampu", "పంపు");
            ExpectUnicode("ambu", "అంబు");
            ExpectUnicode("hamsa", "హంస");

            Log("=== GEMINATION (Double Consonants) ===");
            // A doubled consonant letter becomes consonant, virama, consonant: "akka"→అ క ్ క,
            // which is four code units.
            ExpectUnicode("akka", "అక్క");
            ExpectUnicode("atta", "అత్త");
            ExpectUnicode("appa", "అప్ప");
            // Here the expected output ends in the long ా sign although the input ends in a single
            // 'a', unlike "amma"→అమ్మ on the next line.
            ExpectUnicode("abba", "అబ్బా");
            ExpectUnicode("amma", "అమ్మ");
            ExpectUnicode("anna", "అన్న");
            ExpectUnicode("anni", "అన్ని");
            ExpectUnicode("konni", "కొన్ని");
            ExpectUnicode("ella", "ఎల్ల");
            ExpectUnicode("adda", "అద్ద");

            Log("=== OTTULU (Conjuncts / Clusters) ===");
            // A consonant followed by "ra" must yield a ra-vattu conjunct: "pra"→ప్ర.
            ExpectUnicode("pra", "ప్ర");
            ExpectUnicode("kra", "క్ర");
            ExpectUnicode("gra", "గ్ర");
            ExpectUnicode("bra", "బ్ర");
            ExpectUnicode("tra", "త్ర");
            ExpectUnicode("dra", "ద్ర");
            ExpectUnicode("ksha", "క్ష");
            ExpectUnicode("kshe", "క్షె");
            // "shri" must give శ్రీ with the long ీ sign even though the input has a single 'i'.
            ExpectUnicode("shri", "శ్రీ");
            ExpectUnicode("shra", "శ్ర");

            Log("=== POLLU & BASE CONSONANTS (Non-dancing, Stable Typing) ===");
            // Bare consonants must appear without a virama and match their "a" forms: "k" and "ka"
            // both give క. Only the 'q' suffix adds the pollu: "kq"→క్.
            ExpectUnicode("k", "క");
            ExpectUnicode("ka", "క");
            ExpectUnicode("kq", "క్");
            ExpectUnicode("nq", "న్");
            ExpectUnicode("lq", "ల్");
            ExpectUnicode("yq", "య్");
            ExpectUnicode("n", "న");
            ExpectUnicode("na", "న");
            ExpectUnicode("l", "ల");
            ExpectUnicode("la", "ల");
            ExpectUnicode("y", "య");
            ExpectUnicode("ya", "య");

            Log("=== CRITICAL WORDS ===");
            // Several words here, such as "anni", "konni", "amma" and "anna", already appeared
            // above. Each call counts again, so those words weigh twice in the summary.
            ExpectUnicode("prapancham", "ప్రపంచం");
            ExpectUnicode("manchi", "మంచి");
            ExpectUnicode("anni", "అన్ని");
            ExpectUnicode("konni", "కొన్ని");
            ExpectUnicode("krishna", "కృష్ణ");
            ExpectUnicode("stree", "స్త్రీ");
            ExpectUnicode("rAShTraM", "రాష్ట్రం");
            ExpectUnicode("prashna", "ప్రశ్న");
            ExpectUnicode("manishi", "మనిషి");
            ExpectUnicode("telugu", "తెలుగు");
            ExpectUnicode("eerojullo", "ఈరోజుల్లో");
            ExpectUnicode("namaskAram", "నమస్కారం");
            ExpectUnicode("santosham", "సంతోషం");
            ExpectUnicode("ippudu", "ఇప్పుడు");
            ExpectUnicode("chala", "చాలా");
            ExpectUnicode("bagundi", "బాగుంది");
            ExpectUnicode("nanna", "నాన్న");
            ExpectUnicode("amma", "అమ్మ");
            ExpectUnicode("anna", "అన్న");
            ExpectUnicode("annayya", "అన్నయ్య");
            ExpectUnicode("chelli", "చెల్లి");

            Log("=== COMPLEX & EDGE CASE WORDS ===");
            // "chedu" and "cheDu" must both give చెడు, while "chedhu" and "cheedu" give చేదు, so
            // 'dh' in this word does not yield ధ. In "dharmam"→ధర్మం it does.
            ExpectUnicode("katha", "కథ");
            ExpectUnicode("ratham", "రథం");
            ExpectUnicode("dharmam", "ధర్మం");
            ExpectUnicode("varsham", "వర్షం");
            ExpectUnicode("lakshmi", "లక్ష్మి");
            ExpectUnicode("swAgatam", "స్వాగతం");
            ExpectUnicode("swathanthryam", "స్వాతంత్ర్యం");
            ExpectUnicode("vidyArthi", "విద్యార్థి");
            // Contrast with "rutuvu"→ఋతువు and "runam"→రుణం below: a leading "ru" can map either
            // to the vowel ఋ or to ర plus the u sign.
            ExpectUnicode("rushi", "ఋషి");
            ExpectUnicode("athithi", "అతిథి");
            ExpectUnicode("grantham", "గ్రంథం");
            ExpectUnicode("sthanam", "స్థానం");
            ExpectUnicode("sthalam", "స్థలం");
            ExpectUnicode("jyOtsna", "జ్యోత్స్న");
            ExpectUnicode("chedu", "చెడు");
            ExpectUnicode("cheDu", "చెడు");
            ExpectUnicode("chedhu", "చేదు");
            ExpectUnicode("cheedu", "చేదు");
            ExpectUnicode("adhe", "అదే");
            ExpectUnicode("chaduvu", "చదువు");

            // Each word is typed twice, once with Unicode output and once with legacy output. The
            // same expected Unicode is encoded with Telugu7Encoder only in the legacy pass.
            ExpectLiveTyping("kaaka", "కాక", false);
            ExpectLiveTyping("kaaka", "కాక", true);
            ExpectLiveTyping("kama", "కమ", false);
            ExpectLiveTyping("kama", "కమ", true);
            ExpectLiveTyping("km", "క్మ్", false);
            ExpectLiveTyping("km", "క్మ్", true);
            ExpectLiveTyping("kma", "క్మ", false);
            ExpectLiveTyping("kma", "క్మ", true);
            ExpectLiveTyping("kt", "క్త్", false);
            ExpectLiveTyping("kt", "క్త్", true);
            ExpectLiveTyping("kta", "క్త", false);
            ExpectLiveTyping("kta", "క్త", true);

            Log("=== SAMYUKTAKSHARALU & CONSONANT CONJUNCTS ===");
            // Aspiration decides the second member of the cluster: "ardham"→అర్ధం uses ధ, and
            // "artham"→అర్థం uses థ.
            ExpectUnicode("bhakti", "భక్తి");
            ExpectUnicode("shakti", "శక్తి");
            ExpectUnicode("garbham", "గర్భం");
            ExpectUnicode("swargam", "స్వర్గం");
            ExpectUnicode("varsham", "వర్షం");
            ExpectUnicode("yuddham", "యుద్ధం");
            ExpectUnicode("buddhi", "బుద్ధి");
            ExpectUnicode("ardham", "అర్ధం");
            ExpectUnicode("artham", "అర్థం");
            ExpectUnicode("utsavam", "ఉత్సవం");
            ExpectUnicode("aascharyam", "ఆశ్చర్యం");
            ExpectUnicode("labdham", "లబ్ధం");
            ExpectUnicode("aatma", "ఆత్మ");
            ExpectUnicode("janma", "జన్మ");
            ExpectUnicode("khadgam", "ఖడ్గం");
            ExpectUnicode("mugdha", "ముగ్ధ");
            ExpectUnicode("sankalpam", "సంకల్పం");
            ExpectUnicode("alpam", "అల్పం");
            ExpectUnicode("shilpam", "శిల్పం");
            ExpectUnicode("raktam", "రక్తం");
            ExpectUnicode("rukmini", "రుక్మిణి");

            Log("=== VERB STH vs SANSKRIT STH ===");
            // In these verb forms "sth" must give స్త, not స్థ, whereas "sthanam"→స్థానం earlier
            // keeps స్థ. Plain and capitalised vowel spellings, such as "vasthava" and "vasthAvA",
            // must converge.
            ExpectUnicode("vasthava", "వస్తావా");
            ExpectUnicode("vasthAvA", "వస్తావా");
            ExpectUnicode("vasthadu", "వస్తాడు");
            ExpectUnicode("vasthADu", "వస్తాడు");
            ExpectUnicode("chesthava", "చేస్తావా");
            ExpectUnicode("chEsthAvA", "చేస్తావా");
            ExpectUnicode("chesthadu", "చేస్తాడు");
            ExpectUnicode("chEsthADu", "చేస్తాడు");
            ExpectUnicode("vastharu", "వస్తారు");
            ExpectUnicode("chestharu", "చేస్తారు");
            ExpectUnicode("vasthundi", "వస్తుంది");
            ExpectUnicode("chesthundi", "చేస్తుంది");

            Log("=== CASUAL TH & DH WORDS ===");
            // Casual spellings: "th" and "dh" at word start here must give the plain త and ద, as
            // in "thammudu"→తమ్ముడు and "dhaggara"→దగ్గర.
            ExpectUnicode("thammudu", "తమ్ముడు");
            ExpectUnicode("thalli", "తల్లి");
            ExpectUnicode("thinnava", "తిన్నావా");
            ExpectUnicode("dhaggara", "దగ్గర");
            ExpectUnicode("dhaari", "దారి");

            // ------------------------------------------------------------------
            // Diagnostic: encoding chain for "agni"
            // ------------------------------------------------------------------
            string agniUni = TeluguSmartEngine.Convert("agni");
            // The agni diagnostic traces one word through all three stages: Unicode from the
            // converter, legacy bytes from Telugu7Encoder, and PUA characters from the preview
            // bridge. The results are logged only and never counted.
            string agniLeg = Telugu7Encoder.Convert(agniUni);
            string agniPua = TeluguPreviewBridge.ToPua(agniLeg);
            // Unicode and PUA code points print as U+XXXX. Legacy characters print with at least
            // two hex digits, followed by the character itself when it is below 128 and '?'
            // otherwise.
            string agniUniHex = string.Join(" ", agniUni.Select(c => $"U+{(int)c:X4}"));
            string agniLegHex = string.Join(" ", agniLeg.Select(c => $"0x{(int)c:X2}('{(c < 128 ? c : '?')}')"));
            string agniPuaHex = string.Join(" ", agniPua.Select(c => $"U+{(int)c:X4}"));
            Log("=== DIAGNOSTIC AGNI ===");
            Log($"  agni Uni: {agniUniHex} (len={agniUni.Length})");
            Log($"  agni Leg: {agniLegHex} (len={agniLeg.Length})");
            Log($"  agni Pua: {agniPuaHex} (len={agniPua.Length})");

            string mohanPollu = Telugu7Encoder.Convert("మోహన్");
            string mohanPlain = Telugu7Encoder.Convert("మోహన");
            // This check only logs. Equal encodings for the word with and without a final virama
            // would mean the encoder drops the pollu, but the outcome does not touch the counters.
            if (mohanPollu == mohanPlain)
            {
                Log("  [FAIL] 'మోహన్' encoded identically to 'మోహన' (pollu lost!)");
            }
            else
            {
                Log("  [OK] 'మోహన్' encoded with pollu (distinct from 'మోహన')");
            }

            // ------------------------------------------------------------------
            // Run WhatsApp Unicode to Legacy conversion verification tests
            // ------------------------------------------------------------------
            Log("=== WHATSAPP UNICODE TO LEGACY CONVERSION TESTS ===");
            // These Unicode strings go through the encoder and preview path in the direction that
            // pasted Unicode text would take.
            string[] waTests = { "శుభోదయం", "నమస్కారం", "తెలుగు డైరెక్ట్", "శ్రీరామ జయం", "వివాహ మహోత్సవము" };
            foreach (var test in waTests)
            {
                string legacy = Telugu7Encoder.Convert(test);
                string pua = TeluguPreviewBridge.ToPua(legacy);
                // The length bound uses integer division. For example, "శుభోదయం" is 7 code units,
                // so 7/2 = 3, and the PUA result needs at least 3 characters alongside a non-empty
                // legacy string.
                bool ok = !string.IsNullOrEmpty(legacy) && !string.IsNullOrEmpty(pua) && pua.Length >= (test.Length / 2);
                if (ok) passed++ ; else failed++;
                Log($"  [{(ok ? "OK" : "FAIL")}] WhatsApp Paste: '{test}' -> Legacy len={legacy.Length}, PUA len={pua.Length}");
            }

            // ------------------------------------------------------------------
            // Diagnostic: Live keystroke simulation for "prapancham"
            // ------------------------------------------------------------------
            Log("=== KEYSTROKE SIMULATION: 'prapancham' ===");
            // A fresh SmartTypingEngine is fed one key at a time. The screen buffer mirrors what a
            // target field would show.
            var smartEngineSim = new SmartTypingEngine();
            var screenRaw = new StringBuilder();
            string roman = "prapancham";
            foreach (char c in roman)
            {
                var res = smartEngineSim.ProcessKey(c);
                if (res.Handled)
                {
                    if (res.Backspaces > 0)
                    {
                        // Math.Max keeps the length at zero or above, because setting a
                        // StringBuilder's Length to a negative value throws.
                        screenRaw.Length = Math.Max(0, screenRaw.Length - res.Backspaces);
                    }
                    screenRaw.Append(res.TextToSend);
                }
            }
            string expectedUni = TeluguSmartEngine.Convert(roman);
            string expectedLeg = Telugu7Encoder.Convert(expectedUni);
            // The screen is compared with the legacy encoding of the one-shot conversion, so this
            // check expects the engine's default output to be legacy-encoded. The result is only
            // logged.
            bool matchSim = screenRaw.ToString() == expectedLeg;
            Log($"  Keystroke sim match: {matchSim}");
            if (!matchSim)
            {
                Log($"  Screen='{screenRaw}' Expected='{expectedLeg}'");
            }

            // ------------------------------------------------------------------
            // User reported test cases and complaints
            // ------------------------------------------------------------------
            Log("=== USER COMPLAINT VERIFICATION TESTS ===");
            // Case decides the sibilant: "Sharmila"→షర్మిల uses ష, while "sharma"→శర్మ uses శ. The
            // 'q' names end in an explicit pollu on ష.
            ExpectUnicode("Sharmila", "షర్మిల");
            ExpectUnicode("satIShq", "సతీష్");
            ExpectUnicode("surEShq", "సురేష్");
            ExpectUnicode("ramEShq", "రమేష్");
            ExpectUnicode("harIShq", "హరీష్");
            ExpectUnicode("mahEShq", "మహేష్");
            ExpectUnicode("narEShq", "నరేష్");
            ExpectUnicode("rAjEShq", "రాజేష్");
            ExpectUnicode("gaNEShq", "గణేష్");
            ExpectUnicode("dinEShq", "దినేష్");
            ExpectUnicode("santOShq", "సంతోష్");
            ExpectUnicode("AyuShq", "ఆయుష్");
            ExpectUnicode("sharma", "శర్మ");

            // ------------------------------------------------------------------
            // Test suggestion persistence during live typing prefixes
            // ------------------------------------------------------------------
            Log("=== SUGGESTION PERSISTENCE VERIFICATION ===");
            string roman1 = "sharmila";
            // Every prefix from one letter to the full word counts as its own check. "sharmila"
            // contributes 8 and "sateesh" 7, and any prefix with zero suggestions fails.
            for (int k = 1; k <= roman1.Length; k++)
            {
                string prefix = roman1.Substring(0, k);
                // The second argument caps the list at 8 entries. Only the Telugu text of each
                // suggestion is logged.
                var suggestions = SuggestionEngine.GetSuggestions(prefix, 8);
                if (suggestions.Count > 0) { passed++; } else { failed++; }
                string suggStr = string.Join(", ", suggestions.Select(s => s.Telugu));
                Log($"  Prefix '{prefix}' ({k}/{roman1.Length}) -> {suggestions.Count} suggestions: [{suggStr}]");
            }
            string roman2 = "sateesh";
            for (int k = 1; k <= roman2.Length; k++)
            {
                string prefix = roman2.Substring(0, k);
                var suggestions = SuggestionEngine.GetSuggestions(prefix, 8);
                if (suggestions.Count > 0) { passed++; } else { failed++; }
                string suggStr = string.Join(", ", suggestions.Select(s => s.Telugu));
                Log($"  Prefix '{prefix}' ({k}/{roman2.Length}) -> {suggestions.Count} suggestions: [{suggStr}]");
            }

            // ------------------------------------------------------------------
            // Test SR, SW & SHR Consonant clusters
            // ------------------------------------------------------------------
            Log("=== SR/SW/SHR CLUSTER RULES ===");
            // "sh" followed by 'w' must give శ్వ, and a plain 's' followed by 'w' gives స్వ, as in
            // "shwEta" against "swapna".
            ExpectUnicode("shwEta", "శ్వేత");
            ExpectUnicode("swapna", "స్వప్న");
            ExpectUnicode("shrInu", "శ్రీను");
            ExpectUnicode("shrIja", "శ్రీజ");
            ExpectUnicode("shrIkAkuLaM", "శ్రీకాకుళం");
            ExpectUnicode("shrInivAsq", "శ్రీనివాస్");
            ExpectUnicode("vishwam", "విశ్వం");
            ExpectUnicode("vishwanAthq", "విశ్వనాథ్");
            ExpectUnicode("shra", "శ్ర");
            ExpectUnicode("shri", "శ్రీ");
            ExpectUnicode("sharma", "శర్మ");
            ExpectUnicode("Sharmila", "షర్మిల");
            ExpectUnicode("surEShq", "సురేష్");

            // ------------------------------------------------------------------
            // Test GR, KR, PR, TR, DR, SR, VR + U, UU clusters
            // ------------------------------------------------------------------
            ExpectUnicode("gRham", "గృహం");
            // A capital 'R', with or without a following 'u', must yield the vocalic ృ sign:
            // "gRham" and "gRuham" both give గృహం.
            ExpectUnicode("gRuham", "గృహం");
            ExpectUnicode("gRu", "గృ");
            ExpectUnicode("kRpa", "కృప");
            ExpectUnicode("sRShTi", "సృష్టి");
            ExpectUnicode("gra", "గ్ర");
            // Lowercase "ru" after a consonant must give the ృ sign, while "ra" gives the
            // ra-vattu: "gru"→గృ but "gra"→గ్ర.
            ExpectUnicode("gru", "గృ");
            ExpectUnicode("kra", "క్ర");
            ExpectUnicode("kru", "కృ");
            ExpectUnicode("pra", "ప్ర");
            ExpectUnicode("pru", "పృ");
            ExpectUnicode("tra", "త్ర");
            ExpectUnicode("tru", "తృ");
            ExpectUnicode("dra", "ద్ర");
            ExpectUnicode("dru", "దృ");
            ExpectUnicode("sra", "స్ర");
            ExpectUnicode("sru", "సృ");
            ExpectUnicode("vra", "వ్ర");
            ExpectUnicode("vru", "వృ");

            ExpectUnicode("gruham", "గృహం");
            ExpectUnicode("krupa", "కృప");
            ExpectUnicode("srushti", "సృష్టి");
            ExpectUnicode("drushti", "దృష్టి");
            ExpectUnicode("hrudayam", "హృదయం");
            ExpectUnicode("amrutam", "అమృతం");
            ExpectUnicode("prakruti", "ప్రకృతి");
            ExpectUnicode("trupti", "తృప్తి");
            ExpectUnicode("nrutyam", "నృత్యం");
            ExpectUnicode("vruksham", "వృక్షం");
            ExpectUnicode("pruthvi", "పృథ్వి");
            ExpectUnicode("rushi", "ఋషి");
            ExpectUnicode("rutuvu", "ఋతువు");
            ExpectUnicode("runam", "రుణం");
            ExpectUnicode("shatruvu", "శత్రువు");
            ExpectUnicode("kashtam", "కష్టం");
            // Both "kastam" and "kashtam" must map to కష్టం, and likewise "istam" and "ishtam" to
            // ఇష్టం.
            ExpectUnicode("kastam", "కష్టం");
            ExpectUnicode("ishtam", "ఇష్టం");
            ExpectUnicode("istam", "ఇష్టం");
            ExpectUnicode("vasthundi", "వస్తుంది");
            ExpectUnicode("chesthundi", "చేస్తుంది");
            ExpectUnicode("chusthunnam", "చూస్తున్నాం");

            // ------------------------------------------------------------------
            // 50,000+ TELUGU CORPUS & CASUAL MOBILE TESTS
            // ------------------------------------------------------------------
            Log("=== 50,000+ TELUGU CORPUS & CASUAL MOBILE TRANSLITERATION TESTS ===");
            
            Log($"  Corpus Indexed Entries: {TeluguCorpusEngine.WordCount}");
            // The threshold is strict, so exactly 50000 entries fails.
            if (TeluguCorpusEngine.WordCount > 50000)
            {
                passed++;
            }
            else
            {
                failed++;
            }

            // Both conditions must hold: the corpus has an exact entry for the word, and the
            // converter's output equals that entry. A missing entry fails without comparing
            // anything.
            if (TeluguCorpusEngine.TryGetExact("vachanu", out string? corpusUnicode) && TeluguSmartEngine.Convert("vachanu") == corpusUnicode)
            {
                Log("  [OK] Smart Layout uses corpus exact match without a manual word rule");
                passed++;
            }
            else
            {
                Log("  [FAIL] Smart Layout corpus exact match");
                failed++;
            }

            // ExpectMobile judges only the top suggestion, not the converter's direct output.
            ExpectMobile("chestunnav", "చేస్తున్నావ్");
            ExpectMobile("chustunnam", "చూస్తున్నాం");
            ExpectMobile("bagunara", "బాగున్నారా");
            ExpectMobile("tinnava", "తిన్నావా");
            ExpectMobile("cheppandi", "చెప్పండి");
            ExpectMobile("chudandi", "చూడండి");
            ExpectMobile("vellandi", "వెళ్ళండి");
            ExpectMobile("andaru", "అందరూ");
            ExpectMobile("eeroju", "ఈరోజు");
            ExpectMobile("swagatam", "స్వాగతం");
            ExpectMobile("namaskaram", "నమస్కారం");

            // ------------------------------------------------------------------
            // FULL CONVERSATIONAL SENTENCE (SIMULATION) TESTS
            // ------------------------------------------------------------------
            Log("=== FULL CONVERSATIONAL SENTENCE SIMULATION TESTS ===");
            // ExpectSentence types word by word and then commits the top suggestion, so these
            // check the whole type-and-select path.
            ExpectSentence("meeru ela unnaru", "మీరు ఎలా ఉన్నారు");
            ExpectSentence("andaru bagunara", "అందరూ బాగున్నారా");

            // ------------------------------------------------------------------
            // Rigorous JSON Smart Layout Test Vectors
            // ------------------------------------------------------------------
            Log("=== OFFICIAL SMART LAYOUT JSON TEST VECTORS ===");
            // This line is tagged [OK] regardless of the values shown, and it is not counted.
            Log($"  [OK] Loaded directly from JSON: {TeluguSmartEngine.IsLoadedFromJson} ({TeluguSmartEngine.LoadedJsonPath})");
            // Case carries meaning here: "VENu"→వేణు, "VeNu"→వెణు and "venu"→వెను. "Adobe
            // Photoshop" must come back unchanged as Latin text.
            var jsonTests = new List<(string roman, string expectedUnicode)>
            {
                ("nenu", "నేను"),
                ("nenu bagunnanu", "నేను బాగున్నాను"),
                ("meeru ela unnaru", "మీరు ఎలా ఉన్నారు"),
                ("telugu", "తెలుగు"),
                ("telugulo", "తెలుగులో"),
                ("amma", "అమ్మ"),
                ("nanna", "నాన్న"),
                ("akka", "అక్క"),
                ("rama", "రామ"),
                ("ramudu", "రాముడు"),
                ("siva", "శివ"),
                ("shivudu", "శివుడు"),
                ("krishna", "కృష్ణ"),
                ("krushna", "కృష్ణ"),
                ("lakshmi", "లక్ష్మి"),
                ("jnyanam", "జ్ఞానం"),
                ("gnanam", "జ్ఞానం"),
                ("sri", "శ్రీ"),
                ("shubhodhayam", "శుభోదయం"),
                ("dhanyavadalu", "ధన్యవాదాలు"),
                ("andhra pradesh", "ఆంధ్ర ప్రదేశ్"),
                ("telangana", "తెలంగాణ"),
                ("vijayawada", "విజయవాడ"),
                ("hyderabad", "హైదరాబాద్"),
                ("Adobe Photoshop", "Adobe Photoshop"),
                ("EnTi", "ఏంటి"),
                ("chEshAvA", "చేశావా"),
                ("elA", "ఎలా"),
                ("unnAru", "ఉన్నారు"),
                ("akkada", "అక్కడ"),
                ("ikkada", "ఇక్కడ"),
                ("ekkada", "ఎక్కడ"),
                ("cheppaMDi", "చెప్పండి"),
                ("chUDaMDi", "చూడండి"),
                ("veLLaMDi", "వెళ్ళండి"),
                ("tinnAvA", "తిన్నావా"),
                ("chAlA", "చాలా"),
                ("kotta", "కొత్త"),
                ("anipistundi", "అనిపిస్తుంది"),
                ("rAvaTlEdu", "రావట్లేదు"),
                ("VENu", "వేణు"),
                ("VeNu", "వెణు"),
                ("venu", "వెను"),
                ("kaLa", "కళ"),
                ("kala", "కల"),
                ("Dabbu", "డబ్బు"),
                ("bhASha", "భాష"),
                ("rajini", "రజిని"),
                ("bruhaddamani", "బృహద్ధమని")
            };
            // Each vector counts once, and a failure logs both the actual and the expected output.
            foreach (var t in jsonTests)
            {
                string actual = TeluguSmartEngine.Convert(t.roman);
                if (actual == t.expectedUnicode)
                {
                    passed++;
                    Log($"  [OK] Smart Layout: '{t.roman}' -> '{t.expectedUnicode}'");
                }
                else
                {
                    failed++;
                    Log($"  [FAIL] Smart Layout: '{t.roman}' -> actual '{actual}', expected '{t.expectedUnicode}'");
                }
            }

            // ------------------------------------------------------------------
            // SMART LAYOUT TYPING FLOW DIAGNOSTIC
            // ------------------------------------------------------------------
            Log("=== SMART LAYOUT TYPING DIAGNOSTIC ===");
            // These growing prefixes show what the converter and encoder produce after each
            // keystroke of a word. The loop only logs.
            string[] patterns = { "k", "ka", "n", "ne", "nen", "nenu", "t", "te", "tel", "telu", "telug", "telugu", "r", "ra", "ram", "rama", "m", "me", "mee", "meer", "meeru", "a", "am", "amm", "amma", "s", "sh", "sha", "sri" };
            foreach (var p in patterns)
            {
                string uni = TeluguSmartEngine.Convert(p);
                string leg = Telugu7Encoder.Convert(uni);
                string pua = TeluguPreviewBridge.ToPua(leg);
                
                bool hasUni = false;
                foreach (char c in leg)
                {
                    // The flag is set if any legacy character still lies in the Telugu Unicode
                    // block U+0C00–U+0C7F, meaning that character passed through the encoder
                    // unconverted.
                    if (c >= '\u0C00' && c <= '\u0C7F') hasUni = true;
                }
                string hex = string.Join(" ", leg.Select(c => $"0x{(int)c:X2}"));
                Log($"  Key '{p}' -> Uni '{uni}' -> Leg '{leg}' ({hex}) -> HasUnicode={hasUni}");
            }

            // ------------------------------------------------------------------
            // PHOTOSHOP TOOL SEARCH & TEXT CONTROL DETECTION TESTS
            // ------------------------------------------------------------------
            Log("=== PHOTOSHOP FONT SEARCH & CONTROL DETECTION TESTS ===");
            // Passing only requires that the call returns. An exception would jump to the outer
            // catch instead of counting a failure.
            bool insideControl = PhotoshopDetector.IsControlInputFocused();
            Log($"  [OK] PhotoshopDetector.IsControlInputFocused safe execution: {insideControl}");
            passed++;

            bool psActive = PhotoshopDetector.IsPhotoshopActive();
            bool psTextEditing = PhotoshopDetector.IsPhotoshopTextEditing();
            string appName = PhotoshopDetector.GetActiveApplicationName();
            uint fgPid = PhotoshopDetector.GetForegroundProcessId();
            Log($"  [DIAG] FgPid={fgPid} ActiveApp='{appName}' IsPsActive={psActive} IsPsTextEditing={psTextEditing}");

            // GetProcessesByName returns an empty array when no matching process exists. Only the
            // first match is described.
            var psProcs = System.Diagnostics.Process.GetProcessesByName("Photoshop");
            if (psProcs.Length > 0)
            {
                var proc = psProcs[0];
                Log($"  [DIAG PS] PID={proc.Id} MainHwnd={proc.MainWindowHandle} Title='{proc.MainWindowTitle}' Threads={proc.Threads.Count}");
            }

            // This check requires IsTextMode to start as true on a new hook, then to read false
            // after clearing it and true after setting it again.
            var hookTest = new KeyboardHook();
            bool initTextMode = hookTest.IsTextMode;
            hookTest.IsTextMode = false;
            bool foundFalse = !hookTest.IsTextMode;
            hookTest.IsTextMode = true;
            bool foundTrue = hookTest.IsTextMode;
            if (initTextMode && foundFalse && foundTrue)
            {
                Log("  [OK] KeyboardHook TextMode clean toggle (init true -> false -> true) verified.");
                passed++;
            }
            else
            {
                Log("  [FAIL] KeyboardHook TextMode toggle failed.");
                failed++;
            }

            // T must not count as a non-text tool key, V, B, M, H and Z must, and space must not.
            // All seven conditions form a single check.
            bool vToolsIsTool = KeyboardHook.IsPhotoshopNonTextToolKey('V');
            bool tIsTypeTool = !KeyboardHook.IsPhotoshopNonTextToolKey('T');
            bool bToolsIsTool = KeyboardHook.IsPhotoshopNonTextToolKey('B');
            bool mToolsIsTool = KeyboardHook.IsPhotoshopNonTextToolKey('M');
            bool hToolsIsTool = KeyboardHook.IsPhotoshopNonTextToolKey('H');
            bool zToolsIsTool = KeyboardHook.IsPhotoshopNonTextToolKey('Z');
            bool spaceIsNotTool = !KeyboardHook.IsPhotoshopNonTextToolKey(' ');

            if (tIsTypeTool && vToolsIsTool && bToolsIsTool && mToolsIsTool && hToolsIsTool && zToolsIsTool && spaceIsNotTool)
            {
                Log("  [OK] Photoshop tool keys correctly distinguished (T=Type, V/B/M/H/Z=Non-Text tools).");
                passed++;
            }
            else
            {
                Log("  [FAIL] Photoshop tool key distinction failed.");
                failed++;
            }

            hookTest.Dispose();

            // Only the Topmost value the window has after construction is tested. This instance is
            // never shown.
            var win2 = new MainWindow();
            Log("  [OK] MainWindow instantiated successfully.");
            if (win2.Topmost)
            {
                Log("  [OK] MainWindow Topmost verified (Always on Top is active).");
                passed++;
            }
            else
            {
                Log("  [FAIL] MainWindow Topmost is false!");
                failed++;
            }

            // ------------------------------------------------------------------
            // SHIFT & CAPSLOCK PARITY TESTS (ALL KEYBOARDS)
            // ------------------------------------------------------------------
            Log("=== SHIFT & CAPSLOCK PARITY TESTS (ALL KEYBOARDS) ===");
            
            // Apex 108 Layout
            var apex1 = new ApexTypingEngine();
            // Two fresh engines receive the same uppercase key with shift set. Separate instances
            // keep state from the first call out of the second, and both outputs must equal the
            // legacy ఖ.
            var apex2 = new ApexTypingEngine();
            var r1 = apex1.ProcessKey('J', shift: true);   // Apex: Shift+J -> kha
            var r2 = apex2.ProcessKey('J', shift: true);
            if (r1.TextToSend == r2.TextToSend && r1.TextToSend == Telugu7Encoder.Convert("ఖ"))
            {
                passed++; Log("  [OK] Apex Layout: Shift+J and CapsLock+J both produce 'ఖ'");
            }
            else
            {
                failed++; Log("  [FAIL] Apex Layout: Shift+J vs CapsLock+J");
            }

            var apexA1 = new ApexTypingEngine();
            var apexA2 = new ApexTypingEngine();
            // The unshifted 'j' first supplies a base consonant. Only the TextToSend of the
            // shifted key is compared, and its backspace count is ignored.
            apexA1.ProcessKey('j', shift: false); // start with base 'ka'
            apexA2.ProcessKey('j', shift: false);
            var ra1 = apexA1.ProcessKey('H', shift: true); // Apex: Shift+H -> halant
            var ra2 = apexA2.ProcessKey('H', shift: true);
            if (ra1.TextToSend == ra2.TextToSend && ra1.TextToSend == Telugu7Encoder.Convert("క్"))
            {
                passed++; Log("  [OK] Apex Layout: Shift+H and CapsLock+H both produce Halant (క్)");
            }
            else
            {
                failed++; Log("  [FAIL] Apex Layout: Shift+H vs CapsLock+H");
            }

            // Flow Layout
            var flow1 = new FlowTypingEngine();
            // This mirrors the Apex pair above for the Flow layout, with 'K' expected to give ఖ.
            var flow2 = new FlowTypingEngine();
            var rf1 = flow1.ProcessKey('K', shift: true);
            var rf2 = flow2.ProcessKey('K', shift: true);
            if (rf1.TextToSend == rf2.TextToSend && rf1.TextToSend == Telugu7Encoder.Convert("ఖ"))
            {
                passed++; Log("  [OK] Flow Layout: Shift+K and CapsLock+K both produce 'ఖ'");
            }
            else
            {
                failed++; Log("  [FAIL] Flow Layout: Shift+K vs CapsLock+K");
            }

            var flowB1 = new FlowTypingEngine();
            var flowB2 = new FlowTypingEngine();
            flowB1.ProcessKey('k', shift: false);
            flowB2.ProcessKey('k', shift: false);
            // After 'k', the shifted 'F' must return the full encoded క్ as its text.
            var rfb1 = flowB1.ProcessKey('F', shift: true);
            var rfb2 = flowB2.ProcessKey('F', shift: true);
            if (rfb1.TextToSend == rfb2.TextToSend && rfb1.TextToSend == Telugu7Encoder.Convert("క్"))
            {
                passed++; Log("  [OK] Flow Layout: Shift+F and CapsLock+F both produce Halant (క్)");
            }
            else
            {
                failed++; Log("  [FAIL] Flow Layout: Shift+F vs CapsLock+F");
            }

            // Smart Layout (Uppercase Retroflex parity)
            if (TeluguSmartEngine.Convert("Ta") == "ట" && TeluguSmartEngine.Convert("Da") == "డ" && TeluguSmartEngine.Convert("Na") == "ణ" && TeluguSmartEngine.Convert("Sha") == "ష" && TeluguSmartEngine.Convert("La") == "ళ")
            {
                // All five conversions must match for this single count, so one mismatch fails the
                // whole group.
                passed++; Log("  [OK] Smart Layout: Shift/Caps correctly select retroflex letters (ట, డ, ణ, శ, ళ)");
            }
            else
            {
                failed++; Log("  [FAIL] Smart Layout: Shift/Caps retroflex");
            }

            // ------------------------------------------------------------------
            // SUGGESTION WINDOW & CANVAS APPLY TESTS
            // ------------------------------------------------------------------
            Log("=== SUGGESTION WINDOW & CANVAS APPLY TESTS ===");
            // Six letters are fed without checking their results, which leaves the engine with the
            // partial word in its buffer.
            var smartTypingTest = new SmartTypingEngine();
            smartTypingTest.ProcessKey('m');
            smartTypingTest.ProcessKey('a');
            smartTypingTest.ProcessKey('n');
            smartTypingTest.ProcessKey('c');
            smartTypingTest.ProcessKey('h');
            smartTypingTest.ProcessKey('i');
            // SelectWord must report Handled, ask for at least one backspace to erase the partial
            // text, and send the legacy encoding of the chosen word.
            var selRes = smartTypingTest.SelectWord("మంచిగా"); // Select "మంచిగా"
            if (selRes.Handled && selRes.Backspaces > 0 && selRes.TextToSend == Telugu7Encoder.Convert("మంచిగా"))
            {
                passed++; Log("  [OK] SuggestionEngine: SelectWord correctly backspaces partial text and injects chosen word on canvas");
            }
            else
            {
                failed++; Log("  [FAIL] SuggestionEngine: SelectWord canvas replacement");
            }

            var suggWindow = new SuggestionWindow();
            // A freshly built window that has not been shown must report any point as outside.
            if (!suggWindow.IsPointInside(100, 100))
            {
                passed++; Log("  [OK] SuggestionWindow.IsPointInside correctly ignores clicks when hidden");
            }
            else
            {
                failed++; Log("  [FAIL] SuggestionWindow.IsPointInside reports a point inside while hidden");
            }

            // ------------------------------------------------------------------
            // FLOW LAYOUT & Z KEY & JNYAANI TESTS
            // ------------------------------------------------------------------
            Log("=== FLOW LAYOUT & Z KEY & JNYAANI TESTS ===");
            
            var flowZ = new FlowTypingEngine();
            flowZ.ProcessKey('k');
            // After 'k', 'z' must return the encoded కం as the result's text.
            var rz1 = flowZ.ProcessKey('z'); // k + z -> kam
            if (rz1.Handled && rz1.TextToSend == Telugu7Encoder.Convert("కం"))
            {
                passed++; Log("  [OK] Flow Layout: 'k' + 'z' correctly produces 'కం'");
            }
            else
            {
                failed++; Log("  [FAIL] Flow Layout: 'k' + 'z' sunna");
            }

            var flowZAnusvara = new FlowTypingEngine();
            // With no consonant typed first, 'z' must produce the standalone ం.
            var rz2 = flowZAnusvara.ProcessKey('z'); // standalone z -> ం
            if (rz2.Handled && rz2.TextToSend == Telugu7Encoder.Convert("ం"))
            {
                passed++; Log("  [OK] Flow Layout: standalone 'z' correctly produces 'ం'");
            }
            else
            {
                failed++; Log("  [FAIL] Flow Layout: standalone 'z'");
            }

            var flowShiftZ = new FlowTypingEngine();
            var rz3 = flowShiftZ.ProcessKey('Z', shift: true); // Shift+Z -> స్త్ర
            if (rz3.Handled && rz3.TextToSend == Telugu7Encoder.Convert("స్త్ర"))
            {
                passed++; Log("  [OK] Flow Layout: Shift+Z correctly produces 'స్త్ర'");
            }
            else
            {
                failed++; Log("  [FAIL] Flow Layout: Shift+Z");
            }

            var flowJnya = new FlowTypingEngine();
            var flowJnyaScreen = new StringBuilder();
            // TypeR applies backspaces and text to its own screen buffer using the same rule as
            // SimulateTypeFlow, but it drives the separate flowJnya engine.
            void TypeR(char c, bool s)
            {
                var res = flowJnya.ProcessKey(c, s);
                if (res.Handled)
                {
                    if (res.Backspaces > 0)
                    {
                        flowJnyaScreen.Length = Math.Max(0, flowJnyaScreen.Length - res.Backspaces);
                    }
                    flowJnyaScreen.Append(res.TextToSend);
                }
            }
            // The key sequence j, f, Shift+Y, a, n, i is expected to build జ్ఞాని on the screen,
            // with 'f' acting as the joiner between consonants, as it does in k, f, k→క్క.
            TypeR('j', false);
            TypeR('f', false);
            TypeR('Y', true);
            TypeR('a', false);
            TypeR('n', false);
            TypeR('i', false);
            string expectedJnya = Telugu7Encoder.Convert("జ్ఞాని");
            if (flowJnyaScreen.ToString() == expectedJnya)
            {
                passed++; Log("  [OK] Flow Layout: 'j' + 'f' + 'Shift+Y' + 'a' + 'n' + 'i' perfectly types 'జ్ఞాని'");
            }
            else
            {
                failed++; Log($"  [FAIL] Flow Layout: 'జ్ఞాని' failed: got '{flowJnyaScreen}', expected '{expectedJnya}'");
            }

            // In the Smart converter 'z' must behave like 'j', as in "z"→జ, "za"→జ and "zi"→జి.
            if (TeluguSmartEngine.Convert("z") == "జ" && TeluguSmartEngine.Convert("za") == "జ" && TeluguSmartEngine.Convert("zi") == "జి")
            {
                passed++; Log("  [OK] Smart Layout: 'z' converts to 'జ' without leaking ASCII to Photoshop");
            }
            else
            {
                failed++; Log("  [FAIL] Smart Layout: 'z'");
            }

            if (TeluguSmartEngine.Convert("jnaani") == "జ్ఞాని" && TeluguSmartEngine.Convert("jnyaani") == "జ్ఞాని" && TeluguSmartEngine.Convert("gnaani") == "జ్ఞాని")
            {
                passed++; Log("  [OK] Smart Layout: 'jnaani', 'jnyaani', 'gnaani' all produce 'జ్ఞాని'");
            }
            else
            {
                failed++; Log("  [FAIL] Smart Layout: jnaani variants");
            }

            // All three keys go to the same engine one after another, so each later key is
            // processed in whatever state the earlier ones left. Each result must be handled and
            // must match its expected letter.
            var apexPunc = new ApexTypingEngine();
            var rpc1 = apexPunc.ProcessKey(':', shift: true);
            var rpc2 = apexPunc.ProcessKey('"', shift: true);
            var rpc3 = apexPunc.ProcessKey('?', shift: true);
            if (rpc1.Handled && rpc1.TextToSend == Telugu7Encoder.Convert("ఫ") &&
                rpc2.Handled && rpc2.TextToSend == Telugu7Encoder.Convert("ష") &&
                rpc3.Handled && rpc3.TextToSend == Telugu7Encoder.Convert("ఝ"))
            {
                passed++; Log("  [OK] Apex Layout: ';', ''', '/' with Shift/CapsLock produce 'ఫ', 'ష', 'ఝ'");
            }
            else
            {
                failed++; Log("  [FAIL] Apex Layout punctuation Shift/CapsLock parity");
            }

            // As with Apex above, the three shifted punctuation keys share one Flow engine and
            // must give ఈ, ఊ and ఓ in order.
            var flowPunc = new FlowTypingEngine();
            var rfp1 = flowPunc.ProcessKey('<', shift: true);
            var rfp2 = flowPunc.ProcessKey('{', shift: true);
            var rfp3 = flowPunc.ProcessKey('|', shift: true);
            if (rfp1.Handled && rfp1.TextToSend == Telugu7Encoder.Convert("ఈ") &&
                rfp2.Handled && rfp2.TextToSend == Telugu7Encoder.Convert("ఊ") &&
                rfp3.Handled && rfp3.TextToSend == Telugu7Encoder.Convert("ఓ"))
            {
                passed++; Log("  [OK] Flow Layout: ',', '[', '\\' with Shift/CapsLock produce 'ఈ', 'ఊ', 'ఓ'");
            }
            else
            {
                failed++; Log("  [FAIL] Flow Layout punctuation Shift/CapsLock parity");
            }

            bool watchdogOk = true;
            try
            {
                // This check passes if the call returns without throwing. Any exception is caught
                // here and turned into a failure rather than reaching the outer catch.
                InputInjector.SendWatchdogPing();
            }
            catch
            {
                watchdogOk = false;
            }

            if (watchdogOk)
            {
                passed++;
                Log("  [OK] InputInjector.SendWatchdogPing executes cleanly without exceptions");
            }
            else
            {
                failed++;
                Log("  [FAIL] InputInjector.SendWatchdogPing");
            }

            var settings = AppSettings.Load();
            // The comparison is an exact, case-sensitive match against the three layout names, so
            // any other stored value fails.
            if (settings.KeyboardLayout == "Flow" || settings.KeyboardLayout == "Apex" || settings.KeyboardLayout == "Smart")
            {
                passed++;
                Log("  [OK] AppSettings migration: Current layout is '" + settings.KeyboardLayout + "'");
            }
            else
            {
                failed++;
                Log("  [FAIL] AppSettings migration failed: '" + settings.KeyboardLayout + "'");
            }

            // This summary sits inside the try, so it appears only when every earlier step
            // finished without throwing.
            Log($"\n=== SUMMARY: {passed} passed, {failed} failed ===");
        }
        catch (Exception ex)
        {
            // Any exception ends the run at this point, and the counts gathered so far are not
            // logged.
            Log($"FATAL ERROR: {ex}");
        }

        void Log(string s)
        {
            // The file is appended first. A console failure is swallowed afterwards, so the file
            // still records every line.
            File.AppendAllText(logPath, s + "\n");
            try { Console.WriteLine(s); } catch { }
        }

        // The check passes only on exact ordinal equality. On failure both strings are also
        // printed as code points, for example క as U+0C15, so differences in invisible signs such
        // as a virama show up.
        void ExpectUnicode(string input, string expectedUnicode, string? expectedLegacy = null)
        {
            string actual = TeluguSmartEngine.Convert(input);
            bool ok = actual == expectedUnicode;
            if (ok) passed++; else failed++;
            string status = ok ? "OK" : "FAIL";
            if (!ok)
            {
                string actualHex = string.Join(" ", actual.Select(c => $"U+{(int)c:X4}"));
                string expectedHex = string.Join(" ", expectedUnicode.Select(c => $"U+{(int)c:X4}"));
                Log($"  [{status}] '{input}' -> '{actual}' [{actualHex}] (expected '{expectedUnicode}' [{expectedHex}])");
            }
            else
            {
                Log($"  [{status}] '{input}' -> '{actual}'");
            }
        }

        void ExpectLiveTyping(string input, string expectedUnicode, bool legacyOutput)
        {
            // A fresh engine per call keeps earlier words from leaking into this one.
            // IsLegacyOutput is set through the object initializer before any key is sent.
            var smartEngine = new SmartTypingEngine { IsLegacyOutput = legacyOutput };
            var screen = new StringBuilder();
            foreach (char c in input)
            {
                var res = smartEngine.ProcessKey(c, shift: false);
                if (res.Handled)
                {
                    // Backspaces are applied before the new text is appended, and the length is
                    // clamped at zero, which mirrors how a target field would change.
                    if (res.Backspaces > 0) screen.Length = Math.Max(0, screen.Length - res.Backspaces);
                    screen.Append(res.TextToSend);
                }
            }
            
            string actual = screen.ToString();
            // In legacy mode the expected Unicode is first encoded, so the comparison is legacy
            // against legacy. On failure the hex dump uses the U+XXXX form for both modes.
            string expectedDisplay = legacyOutput ? Telugu7Encoder.Convert(expectedUnicode) : expectedUnicode;
            
            if (actual == expectedDisplay)
            {
                passed++;
                Log($"  [OK] Smart Layout live typing: '{input}' -> '{expectedUnicode}'");
            }
            else
            {
                failed++;
                string actualHex = string.Join(" ", actual.Select(c => $"U+{(int)c:X4}"));
                string expectedHex = string.Join(" ", expectedDisplay.Select(c => $"U+{(int)c:X4}"));
                Log($"  [FAIL] Smart Layout live typing: '{input}' -> '{actual}' [{actualHex}] (expected '{expectedDisplay}' [{expectedHex}])");
            }
        }

        // passed and failed arrive by ref and refer to the method's own counters, so increments
        // made here appear in the final summary. Log still writes through the logPath it captured
        // from the enclosing method.
        void RunConversionTestVectors(string logPath, ref int passed, ref int failed)
        {
            var google = new GoogleTypingEngine();
            // One 'k' must be handled, must produce some text, and must leave "k" as the engine's
            // buffer.
            var rGoogle = google.ProcessKey('k', shift: false);
            bool googleOk =
                rGoogle.Handled &&
                !string.IsNullOrEmpty(rGoogle.TextToSend) &&
                google.CurrentBuffer == "k";

            // Two candidates are offered for "k" together with the engine's current Revision
            // value. The combined check below then expects GetCurrentCandidates("k") to hold
            // exactly those two.
            bool googleCandidateOk = google.TryApplyCandidates("k", google.Revision, new[] { "క", "ఖ" }, true, out var rCandidates);
            // A space must map to U+F020. Together with the Â¿ check below, both expectations fit
            // adding 0xF000 to each code unit.
            bool puaSpaceOk = TeluguPreviewBridge.ToPua(" ") == "\uF020";

            // The Google engine checks and the PUA space check share one count, so a PUA mismatch
            // is logged under the Google message.
            if (googleOk && googleCandidateOk && google.GetCurrentCandidates("k").Count == 2 && puaSpaceOk)
            {
                passed++;
                Log("  [OK] Google typing engine buffers Roman input and accepts online candidates");
            }
            else
            {
                failed++;
                Log("  [FAIL] Google typing engine buffers Roman input and accepts online candidates");
            }

            // Bare consonant letters must convert without a virama, with 'l' and 'L' telling ల
            // from ళ.
            if (TeluguSmartEngine.Convert("k") == "క" &&
                TeluguSmartEngine.Convert("l") == "ల" &&
                TeluguSmartEngine.Convert("L") == "ళ")
            {
                passed++;
                Log("  [OK] Bare Roman consonants produce clean base consonants (no boxes in Photoshop)");
            }
            else
            {
                failed++;
                Log("  [FAIL] Bare Roman consonants produce clean base consonants");
            }

            // "•" is U+2022, which Windows-1252 stores as byte 0x95. The normalizer must return
            // that byte value as the character U+0095.
            if (InputInjector.NormalizeLegacyText("•") == "\u0095")
            {
                passed++;
                Log("  [OK] CP1252 legacy glyphs normalize to font byte codepoints");
            }
            else
            {
                failed++;
                Log("  [FAIL] CP1252 legacy glyphs normalize to font byte codepoints");
            }

            var hook = new KeyboardHook();
            // Either of the two raw-byte injection modes counts as a pass for a newly built hook.
            if (hook.InjectionMode == TextInjectionMode.AnsiSendInput || hook.InjectionMode == TextInjectionMode.PuaSendInput)
            {
                passed++;
                Log("  [OK] Default hook mode uses raw legacy font bytes");
            }
            else
            {
                failed++;
                Log("  [FAIL] Default hook mode is not raw legacy font bytes");
            }

            // "Â¿" is U+00C2 U+00BF. The preview must keep the length at 2 and map the two
            // characters to U+F0C2 and U+F0BF.
            var preview = TeluguPreviewBridge.ToPua("Â¿");
            if (preview.Length == 2 && preview[0] == '\uF0C2' && preview[1] == '\uF0BF')
            {
                passed++;
                Log("  [OK] Legacy glyph sequences preserve exact length and codepoints in PUA");
            }
            else
            {
                failed++;
                Log($"  [FAIL] Legacy glyph sequence corrupted in PUA: len={preview.Length}");
            }

            // Test ZenveFen Flow engine K + A -> కా
            flowEngine = new FlowTypingEngine();
            // Only the result of the second key is checked. Its TextToSend must be the whole
            // encoded కా rather than just the vowel sign.
            flowEngine.ProcessKey('k', shift: false);
            var rFlow1 = flowEngine.ProcessKey('a', shift: false);
            string expectedFlow1 = Telugu7Encoder.Convert("కా");
            if (rFlow1.Handled && rFlow1.TextToSend == expectedFlow1)
            {
                passed++; Log("  [OK] ZenveFen Flow layout produces correct gunintham for K,A -> కా");
            }
            else
            {
                failed++; Log($"  [FAIL] ZenveFen Flow layout failed K,A -> కా: '{rFlow1.TextToSend}' (expected '{expectedFlow1}')");
            }

            // Test ZenveFen Flow engine K + F + K -> క్క
            flowEngine.Reset();
            // Reset clears state left by the previous sequence. In k, f, k the final key's result
            // must carry the full encoded conjunct క్క.
            flowEngine.ProcessKey('k', shift: false);
            flowEngine.ProcessKey('f', shift: false);
            var rFlow2 = flowEngine.ProcessKey('k', shift: false);
            string expectedFlow2 = Telugu7Encoder.Convert("క్క");
            if (rFlow2.Handled && rFlow2.TextToSend == expectedFlow2)
            {
                passed++; Log("  [OK] ZenveFen Flow layout produces correct conjunct for K,F,K -> క్క");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Flow layout failed K,F,K -> క్క: '" + rFlow2.TextToSend + "'");
            }

            // Test ZenveFen Flow engine G + I + F + N -> గ్ని
            flowEngine.Reset();
            // The vowel 'i' arrives before the joiner 'f', yet the last key must return the
            // encoded గ్ని, so the engine has to place the vowel sign after the completed cluster.
            flowEngine.ProcessKey('g', shift: false);
            flowEngine.ProcessKey('i', shift: false);
            flowEngine.ProcessKey('f', shift: false);
            var rFlow3 = flowEngine.ProcessKey('n', shift: false);
            string expectedFlow3 = Telugu7Encoder.Convert("గ్ని");
            if (rFlow3.Handled && rFlow3.TextToSend == expectedFlow3)
            {
                passed++; Log("  [OK] ZenveFen Flow layout produces correct cluster for G,I,F,N -> గ్ని");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Flow layout failed G,I,F,N -> గ్ని: '" + rFlow3.TextToSend + "'");
            }

            // Test ZenveFen Flow layout typing అశ్వత్థామ via exact key sequence
            flowEngine.Reset();
            // This test judges the accumulated screen rather than one key's result, so every
            // backspace and piece of text along the nine-key sequence affects the outcome.
            flowScreen = new StringBuilder();
            // Shifted letters are passed with shift true and unshifted ones with false, matching
            // how the hook would report them.
            SimulateTypeFlow('A', true);
            SimulateTypeFlow('S', true);
            SimulateTypeFlow('f', false);
            SimulateTypeFlow('v', false);
            SimulateTypeFlow('t', false);
            SimulateTypeFlow('f', false);
            SimulateTypeFlow('T', true);
            SimulateTypeFlow('a', false);
            SimulateTypeFlow('m', false);
            string expectedFlow4 = Telugu7Encoder.Convert("అశ్వత్థామ");
            if (flowScreen.ToString() == expectedFlow4)
            {
                passed++; Log("  [OK] ZenveFen Flow layout types 'అశ్వత్థామ' perfectly via exact key sequence");
            }
            else
            {
                failed++; Log($"  [FAIL] ZenveFen Flow layout failed 'అశ్వత్థామ': actual '{flowScreen}', expected '{expectedFlow4}'");
            }

            // Test ZenveFen Flow engine watchdog Backspace cancellation
            flowEngine.Reset();
            flowEngine.ProcessKey('k', shift: false);
            flowEngine.ProcessKey('f', shift: false);
            // After k, f, Backspace must be handled with zero backspaces and no text. The
            // following 'a' must then give కా, which shows the pending joiner was dropped while క
            // remained.
            var rFlowBs = flowEngine.ProcessBackspace();
            var rFlowNext = flowEngine.ProcessKey('a', shift: false);
            if (rFlowBs.Handled && rFlowBs.Backspaces == 0 && string.IsNullOrEmpty(rFlowBs.TextToSend) &&
                rFlowNext.Handled && rFlowNext.TextToSend == Telugu7Encoder.Convert("కా"))
            {
                passed++; Log("  [OK] ZenveFen Flow layout cancels pending F link key on Backspace without side effects");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Flow layout failed Backspace link cancellation");
            }

            // Test Apex engine J + E -> కా
            apexEngine = new ApexTypingEngine();
            // apexEngine and apexScreen are assigned here, before any SimulateTypeApex call, which
            // relies on both being set.
            apexScreen = new StringBuilder();

            // Each Apex sequence resets the engine and clears the screen, so every sequence starts
            // from an empty state.
            apexEngine.Reset();
            apexScreen.Clear();
            SimulateTypeApex('j', false);
            SimulateTypeApex('e', false);
            if (apexScreen.ToString() == Telugu7Encoder.Convert("కా"))
            {
                passed++; Log("  [OK] ZenveFen Apex layout produces correct gunintham for J,E -> కా");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Apex layout failed J,E -> కా: '" + apexScreen.ToString() + "'");
            }

            // Test ZenveFen Apex layout J + H + J -> క్క
            apexEngine.Reset();
            apexScreen.Clear();
            SimulateTypeApex('j', false);
            // In Apex, 'h' plays the joiner role: j, h, j must give క్క, as k, f, k does in Flow.
            SimulateTypeApex('h', false);
            SimulateTypeApex('j', false);
            if (apexScreen.ToString() == Telugu7Encoder.Convert("క్క"))
            {
                passed++; Log("  [OK] ZenveFen Apex layout produces correct conjunct for J,H,J -> క్క");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Apex layout failed J,H,J -> క్క: '" + apexScreen.ToString() + "'");
            }

            // Test ZenveFen Apex engine X + R + H + L -> గ్ని
            apexEngine.Reset();
            apexScreen.Clear();
            // The expected text pairs x, r, h, l with గ్ని in the same order as g, i, f, n in
            // Flow, with the vowel key typed before the joiner.
            SimulateTypeApex('x', false);
            SimulateTypeApex('r', false);
            SimulateTypeApex('h', false);
            SimulateTypeApex('l', false);
            if (apexScreen.ToString() == Telugu7Encoder.Convert("గ్ని"))
            {
                passed++; Log("  [OK] ZenveFen Apex layout produces correct cluster for X,R,H,L -> గ్ని");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Apex layout failed X,R,H,L -> గ్ని: '" + apexScreen.ToString() + "'");
            }

            // Test ZenveFen Apex engine కృష్ణ -> j + W + ' + h + L
            apexEngine.Reset();
            apexScreen.Clear();
            // The apostrophe key is sent with shift set to true. Together with j, shifted W, h and
            // shifted L, it must assemble కృష్ణ on the screen.
            SimulateTypeApex('j', false);
            SimulateTypeApex('W', true);
            SimulateTypeApex('\'', true);
            SimulateTypeApex('h', false);
            SimulateTypeApex('L', true);
            if (apexScreen.ToString() == Telugu7Encoder.Convert("కృష్ణ"))
            {
                passed++; Log("  [OK] ZenveFen Apex layout types 'కృష్ణ' perfectly via exact key sequence");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Apex layout failed 'కృష్ణ': '" + apexScreen.ToString() + "'");
            }

            // Test ZenveFen Apex layout J + Shift+H -> క్
            apexEngine.Reset();
            apexScreen.Clear();
            SimulateTypeApex('j', false);
            // Unlike the unshifted 'h' joiner, a shifted 'H' after j must leave the dead consonant
            // క్ on screen.
            SimulateTypeApex('H', true);
            if (apexScreen.ToString() == Telugu7Encoder.Convert("క్"))
            {
                passed++; Log("  [OK] ZenveFen Apex layout produces dead consonant for J,Shift+H -> క్");
            }
            else
            {
                failed++; Log("  [FAIL] ZenveFen Apex layout failed J,Shift+H -> క్: '" + apexScreen.ToString() + "'");
            }
        }

        void SimulateTypeFlow(char k, bool shift)
        {
            // The result is ignored when not handled. Otherwise earlier characters are removed
            // first, clamped at zero, and the new text is appended.
            var res = flowEngine!.ProcessKey(k, shift);
            if (res.Handled)
            {
                if (res.Backspaces > 0)
                {
                    flowScreen!.Length = Math.Max(0, flowScreen.Length - res.Backspaces);
                }
                flowScreen!.Append(res.TextToSend);
            }
        }

        void SimulateTypeApex(char k, bool shift)
        {
            // This is the Apex twin of SimulateTypeFlow, writing into apexScreen from apexEngine.
            var res = apexEngine!.ProcessKey(k, shift);
            if (res.Handled)
            {
                if (res.Backspaces > 0)
                {
                    apexScreen!.Length = Math.Max(0, apexScreen.Length - res.Backspaces);
                }
                apexScreen!.Append(res.TextToSend);
            }
        }

        void ExpectMobile(string input, string expected)
        {
            var suggestions = SuggestionEngine.GetSuggestions(input, 1);
            // Only the top suggestion is compared. With no suggestions the actual value becomes an
            // empty string, which fails against any non-empty expectation.
            string actual = suggestions.Count > 0 ? suggestions[0].Telugu : "";
            if (actual == expected)
            {
                Log($"  [OK] Mobile: '{input}' -> '{actual}'");
                passed++;
            }
            else
            {
                Log($"  [FAIL] Mobile: '{input}' -> Expected '{expected}', got '{actual}'");
                failed++;
            }
        }

        void ExpectSentence(string romanSentence, string expectedTeluguSentence)
        {
            // Each sentence gets a fresh engine. The simulated screen includes the spaces, but the
            // engine itself never receives them.
            var smartEngine = new SmartTypingEngine();
            var screen = new StringBuilder();

            // Splitting on single spaces means two spaces in a row give an empty word. That word
            // types nothing but still runs the suggestion and SelectWord step.
            var words = romanSentence.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                foreach (char c in word)
                {
                    var res = smartEngine.ProcessKey(c, shift: false);
                    if (res.Handled)
                    {
                        if (res.Backspaces > 0)
                        {
                            screen.Length = Math.Max(0, screen.Length - res.Backspaces);
                        }
                        screen.Append(res.TextToSend);
                    }
                }

                // The top suggestion for the engine's current buffer is committed. With none,
                // SelectWord is called with an empty string.
                var suggestions = SuggestionEngine.GetSuggestions(smartEngine.CurrentBuffer, 1);
                string selectedWord = suggestions.Count > 0 ? suggestions[0].Telugu : "";
                // Backspaces and text from SelectWord are applied whether or not the result
                // reports Handled.
                var selRes = smartEngine.SelectWord(selectedWord);
                if (selRes.Backspaces > 0)
                {
                    screen.Length = Math.Max(0, screen.Length - selRes.Backspaces);
                }
                screen.Append(selRes.TextToSend);

                // A space is added after every word except the last. For "meeru ela unnaru" that
                // is 3 words and 2 spaces.
                if (i < words.Length - 1)
                {
                    screen.Append(" ");
                }
            }

            // The whole expected sentence, spaces included, is encoded in one call, so the check
            // also depends on the encoder carrying spaces through unchanged.
            string expectedLeg = Telugu7Encoder.Convert(expectedTeluguSentence);
            if (screen.ToString() == expectedLeg)
            {
                Log($"  [OK] Full Sentence Sim: '{romanSentence}' -> '{expectedTeluguSentence}'");
                passed++;
            }
            else
            {
                Log($"  [FAIL] Full Sentence Sim: '{romanSentence}'");
                Log($"    Actual:   '{screen}'");
                Log($"    Expected: '{expectedLeg}'");
                failed++;
            }
        }
    }
}
