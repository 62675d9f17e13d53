using System;
using System.IO;
using System.Xml;
using Konvertieren;
using Xunit;

namespace Konvertieren.Tests
{
    public class KonverierenTests
    {
        private static string Beispiel(string struktur)
        {
            string ordner = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(ordner);
            string datei = Path.Combine(ordner, "Konfiguration.xml");
            string inhalt = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Konfiguration.xml"));
            File.WriteAllText(datei, inhalt.Replace("1.0.16.0", struktur));
            return datei;
        }

        /// <summary>
        /// Returns the root Konfiguration element, or null if the document root has a different
        /// name.
        /// </summary>
        private static XmlNode Konfig(string datei)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(datei);
            return doc.SelectSingleNode("Konfiguration");
        }

        [Fact]
        public void Do_KonvertiertStruktur16Bis20()
        {
            string datei = Beispiel("1.0.16.0");
            string original = File.ReadAllText(datei);

            Assert.Equal(1, new Konverieren().Do(datei));

            XmlNode konfig = Konfig(datei);
            Assert.Equal("1.0.20.0", konfig.SelectSingleNode("Struktur_Nr").InnerText);
            Assert.Equal("0.85", konfig.SelectSingleNode("Daten/Holzdaten/Holzsorten/Holzsorte/UmrFaktoren/UmrFakt/Wert").InnerText);
            Assert.Equal("FI", konfig.SelectSingleNode("Daten/Holzdaten/Holzsorten/Holzsorte/Wert").InnerText);
            Assert.NotNull(konfig.SelectSingleNode("Oberflaeche/Sektionsvermessung/SV_Hochrechnung"));
            Assert.Equal("1", konfig.SelectSingleNode("Oberflaeche/Rundholz/Grid/Grid-ID").InnerText);
            Assert.Equal("Sektions-Neu", konfig.SelectSingleNode("Oberflaeche/Rundholz/Funktionstasten/Tastatur1/Taste/Funktion").InnerText);
            Assert.NotNull(konfig.SelectSingleNode("Ausdruck/Briefkopf"));
            Assert.Null(konfig.SelectSingleNode("Ausdruck/Briefkopf/Kopf"));
            // The backup must hold exactly the unconverted text.
            Assert.Equal(original, File.ReadAllText(datei + ".old"));
        }

        [Fact]
        public void Do_AktuelleStrukturBleibt()
        {
            string datei = Beispiel("1.0.20.0");
            string original = File.ReadAllText(datei);

            Assert.Equal(0, new Konverieren().Do(datei));
            Assert.Equal(original, File.ReadAllText(datei));
            // An unchanged file must not leave a backup behind.
            Assert.False(File.Exists(datei + ".old"));
        }

        [Fact]
        public void Do_Struktur17UeberspringtSchritt16()
        {
            string datei = Beispiel("1.0.17.0");

            Assert.Equal(1, new Konverieren().Do(datei));

            XmlNode konfig = Konfig(datei);
            Assert.Equal("1.0.20.0", konfig.SelectSingleNode("Struktur_Nr").InnerText);
            Assert.NotNull(konfig.SelectSingleNode("Daten/Holzdaten/HA_Rund"));
            Assert.NotNull(konfig.SelectSingleNode("Daten/Holzdaten/Holzsorten/Holzsorte/Kurztext"));
            Assert.NotNull(konfig.SelectSingleNode("Oberflaeche/Sektionsvermessung/Grid/Grid-ID"));
            Assert.Null(konfig.SelectSingleNode("Ausdruck/Briefkopf/Kopf"));
        }

        [Fact]
        public void Do_Struktur19EntferntNurKopf()
        {
            string datei = Beispiel("1.0.19.0");

            Assert.Equal(1, new Konverieren().Do(datei));

            XmlNode konfig = Konfig(datei);
            Assert.Equal("1.0.20.0", konfig.SelectSingleNode("Struktur_Nr").InnerText);
            Assert.Null(konfig.SelectSingleNode("Ausdruck/Briefkopf/Kopf"));
            // Grid-ID under Rundholz, which the 16 test expects, is absent when starting from 19,
            // so earlier steps must not run here.
            Assert.Null(konfig.SelectSingleNode("Oberflaeche/Rundholz/Grid/Grid-ID"));
            Assert.NotNull(konfig.SelectSingleNode("Oberflaeche/Hoehenvermessung"));
        }

        [Fact]
        public void Do_FehlschlagStelltOriginalWiederHer()
        {
            string datei = Beispiel("1.0.15.0");
            string original = File.ReadAllText(datei);

            Assert.Equal(2, new Konverieren().Do(datei));
            Assert.Equal(original, File.ReadAllText(datei));
            Assert.False(File.Exists(datei + ".old"));
        }

        [Fact]
        public void RenameNode_BehaeltAttributeKinderUndPlatz()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<a><x/><alt id=\"7\"><k/></alt><y/></a>");

            // ChildNodes[1] is the alt element. The replacement must sit at the same position and
            // keep the id attribute and the child k.
            XmlNode neu = Konverieren.RenameNode(doc.DocumentElement.ChildNodes[1], "neu");

            Assert.Equal("<a><x /><neu id=\"7\"><k /></neu><y /></a>", doc.OuterXml);
            Assert.Same(neu, doc.DocumentElement.ChildNodes[1]);
            // A node that is not an element gives null.
            Assert.Null(Konverieren.RenameNode(doc.CreateTextNode("t"), "neu"));
        }

        [Fact]
        public void CollapseEmptyElements_SchreibtLeereElementeKurz()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<a><b></b></a>");

            // Empty elements written with separate start and end tags are expected to come out
            // self-closing in OuterXml.
            Konverieren.CollapseEmptyElements(doc);

            Assert.Equal("<a><b /></a>", doc.OuterXml);
        }

        [Fact]
        public void FileCopyUndFileMove()
        {
            string quelle = Beispiel("1.0.16.0");
            string ziel = quelle + ".kopie";
            File.WriteAllText(ziel, "alt");

            // Without the overwrite flag an existing target raises IOException. With it, the
            // target receives the source's content.
            Assert.Throws<IOException>(() => Konverieren.FileCopy(quelle, ziel, false));
            Konverieren.FileCopy(quelle, ziel, true);
            Assert.Equal(File.ReadAllText(quelle), File.ReadAllText(ziel));

            string verschoben = quelle + ".neu";
            // After the move nothing remains at the source path, and the file exists at the new
            // one.
            Konverieren.FileMove(ziel, verschoben);
            Assert.False(File.Exists(ziel));
            Assert.True(File.Exists(verschoben));
        }
    }
}
