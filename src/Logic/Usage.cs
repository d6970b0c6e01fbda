/*
 * Builds the command-line output: the /VERIFY result, the messages for bad options, and the help
 * text with its options and exit codes. Values are joined into Romanian sentences with plain
 * string concatenation.
 */
namespace Syrero.Setup.Logic
{
    /// <summary>The command-line texts: the verification result and the usage help with its
    /// exit codes.</summary>
    public static class Usage
    {
        public static string Intact(string name, string version, long bytes, string sha256, long milliseconds)
        {
            // The sentence ends by saying nothing was installed, because verification only checks
            // the embedded installer.
            return "Fișierul de instalare dinăuntru este intact: " + name + " " + version
                + ", " + bytes + " de octeți, SHA-256 " + sha256
                + " (verificat în " + milliseconds + " ms). Nu s-a instalat nimic.";
        }

        public static string NotIntact(string why)
        {
            // why goes mid-sentence, right before ". Nu s-a instalat nimic.", so it should not end
            // with its own period.
            return "Fișierul de instalare dinăuntru NU este intact: " + why + ". Nu s-a instalat nimic.";
        }

        /// <summary>The command line's problems, each naming its option.</summary>
        public static string Unknown(string option)
        {
            // The option is wrapped in Romanian low and high quotation marks.
            return "Opțiunea „" + option + "” nu este cunoscută.";
        }

        public static string MissingValue(string option)
        {
            return "Opțiunea " + option + " are nevoie de o valoare.";
        }

        public static string BadNumber(string option, string value)
        {
            return "Opțiunea " + option + " așteaptă un număr potrivit, nu „" + value + "”.";
        }

        public static string RenderNeedsOut()
        {
            // --render is not accepted without --out.
            return "Opțiunea --render are nevoie și de --out.";
        }

        public static string Text()
        {
            // The help says /D= must come last and its path stays unquoted even with spaces;
            // /VERIFY exits 0 when intact or 10 when damaged, and codes 10 to 17 each name one
            // failure cause.
            return "Syrero Cowork Setup\r\n\r\n"
                + "  Setup.exe                      deschide fereastra de instalare\r\n"
                + "  Setup.exe /S                   instalează fără fereastră, în folderul obișnuit sau în cel al versiunii deja instalate\r\n"
                + "  Setup.exe /S /D=C:\\Calea\\Folder  fără fereastră, în folderul dat (/D= e ultima opțiune; o cale cu spații nu se pune între ghilimele)\r\n"
                + "  Setup.exe /S /LOG=C:\\raport.txt scrie la sfârșit un raport (reușită sau nu)\r\n"
                + "  Setup.exe /VERIFY              verifică fișierul de instalare dinăuntru și spune dacă e intact, fără să instaleze nimic (cod 0 sau 10)\r\n\r\n"
                + "Programul rulează pentru utilizatorul curent, fără drepturi de administrator. Dintr-un script, așteaptă-l cu: start /wait \"\" \"Syrero Cowork Setup.exe\" /S\r\n\r\n"
                + "Cod de ieșire: 0 instalat sau actualizat · 1 anulat · 2 opțiuni greșite · 10 fișier deteriorat · 11 loc insuficient pe disc · 12 Syrero Cowork e deschis și nu a putut fi închis · 13 oprit de un program de securitate · 14 folderul nu poate fi scris · 15 Windows prea vechi sau nu pe 64 de biți · 16 o altă instalare rulează · 17 altă cauză (vezi raportul)";
        }
    }
}
