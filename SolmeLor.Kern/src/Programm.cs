/*
 * Holds program-wide values, including a version and product ID that differ between macOS and
 * other systems. It also locates and creates the data folder and keeps an error log there. Lizenz
 * sends Produkt to the server and compares it against signed payloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolmeLor.Kern
{
    public static class Programm
    {
        public const string Name = "SolmeLor";
        public static string Version => OperatingSystem.IsMacOS() ? "0.1.4" : "0.1.8";
        public static string Produkt => OperatingSystem.IsMacOS() ? "solmelor-macos" : "solmelor-windows";
        public const string Shop = "https://anbieter.example/product/solmelor-windows/";
        public const string Feedback = "https://anbieter.example/solmelor-feedback/";

        public static string Datenordner()
        {
            string p = Environment.GetEnvironmentVariable("SOLMELOR_DATEN");
            // SOLMELOR_DATEN overrides the location. Otherwise macOS uses local application data
            // and other systems roaming application data.
            string ordner = string.IsNullOrEmpty(p) ? Path.Combine(Environment.GetFolderPath(OperatingSystem.IsMacOS() ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData), Name) : p;
            // Runs on every call so the folder exists before callers use it.
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        /// <summary>
        /// Reads the whole log and appends one line with a timestamp and Version, with line breaks
        /// in the text turned into spaces. It keeps only the newest 300 lines: 300 old lines plus
        /// one new line drops the oldest. All errors are swallowed, so logging never throws.
        /// </summary>
        public static void Fehlerprotokoll(string text)
        {
            try
            {
                string datei = Path.Combine(Datenordner(), "fehler.log");
                List<string> zeilen = File.Exists(datei) ? File.ReadAllLines(datei).ToList() : new List<string>();
                zeilen.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Version + "  " + text.Replace("\r", " ").Replace("\n", " "));
                if (zeilen.Count > 300) zeilen = zeilen.Skip(zeilen.Count - 300).ToList();
                File.WriteAllLines(datei, zeilen);
            }
            catch
            {
            }
        }
    }
}
