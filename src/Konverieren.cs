/*
 * Upgrades a configuration XML file in place to the structure the executing assembly expects,
 * keeping a backup. Do reads the build number stored in Struktur_Nr. When the assembly build is
 * higher, it moves the file to a .old copy and runs chained steps from structure 16 up to 20, each
 * editing one shared XmlDocument and saving it back under the original name. The fields doc,
 * node_konfig and node_struktur are shared with ConvertHoehenTasten and must be refreshed together
 * when the file is reread. A final pass writes childless elements in short form, and any exception
 * restores the backup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Konvertieren
{
    /// <summary>
    /// Holds the document being migrated and two cached nodes into it. Only Do assigns them, so
    /// ConvertHoehenTasten works only while Do is running.
    /// </summary>
    public class Konverieren
    {
        /// <summary>
        /// The current in-memory configuration. Whenever it is replaced by a fresh XmlDocument,
        /// node_konfig and node_struktur still point into the old tree unless they are reassigned.
        /// </summary>
        private XmlDocument doc;
        /// <summary>
        /// The root element named Konfiguration. It is null if the root has another name, which
        /// makes the first access throw and sends Do to the rollback path.
        /// </summary>
        private XmlNode node_konfig;
        /// <summary>
        /// The Struktur_Nr element under the root. Its text holds the version string whose third
        /// part is compared with the assembly build, and each migration step overwrites it with the
        /// full assembly version.
        /// </summary>
        private XmlNode node_struktur;

        /// <summary>
        /// Returns 0 when the stored build is not lower than the assembly build and nothing is
        /// touched. Returns 1 after an upgrade. Returns 2 when any exception occurs, in which case
        /// an existing .old file is moved back over filename. Steps run in order on the same
        /// document, and str tracks the structure number reached so far, so a file at 16 passes
        /// through every step up to 20.
        /// </summary>
        public int Do(string filename)
        {
            try
            {
                // The file is read as UTF-8 and stays open only until it is closed explicitly
                // further down.
                using (StreamReader file = new StreamReader(filename, Encoding.UTF8))
                {
                    doc = new XmlDocument();

                    doc.Load(file);
                    // A relative XPath from the document node matches the root only when the root
                    // element is named Konfiguration.
                    node_konfig = doc.SelectSingleNode("Konfiguration");

                    string str;
                    int pos;

                    // A missing Struktur_Nr is created empty. The later parse then sees an empty
                    // string, throws, and the method returns 2.
                    if (node_konfig.SelectSingleNode("Struktur_Nr") == null)
                    {
                        XmlElement ele = doc.CreateElement("Struktur_Nr");
                        node_konfig.AppendChild(ele);
                    }

                    node_struktur = node_konfig.SelectSingleNode("Struktur_Nr");
                    
                    // The reader must be closed before the file is moved to the backup name, since
                    // an open handle would make the move fail.
                    file.Close();

                    str = node_struktur.InnerText;
                    pos = str.IndexOf('.');
                    if (pos > -1)
                    {
                        str = str.Remove(0, pos + 1);
                        pos = str.IndexOf('.');
                        if (pos > -1)
                        {
                            str = str.Remove(0, pos + 1);
                            pos = str.IndexOf('.');
                            if (pos > -1)
                            {
                                str = str.Substring(0, pos);
                            }
                        }
                    }

                    if (Assembly.GetExecutingAssembly().GetName().Version.Build > Int32.Parse(str))
                    {
                        // File.Move throws if the target exists, so any earlier backup is deleted
                        // first; File.Delete does not throw when the file is absent. After the
                        // move, filename no longer exists until a step saves the document.
                        System.IO.File.Delete(filename + ".old");
                        FileMove(filename, filename + ".old");

                        // Step 16 to 17. Setting str to the next number lets the following blocks
                        // run one after another within the same call.
                        if (str == "16")
                        {
                            str = "17";

                            // Stamping the full assembly version here means the next Do call
                            // parses the new build and returns 0.
                            node_struktur.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                            // Adds an Einstellungen section under Daten with default Sounds, GPS
                            // and Datensicherung values, each only if missing, so values already
                            // present are kept. Daten must exist, or the chained lookups throw.
                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Einstellungen") == null)
                            {
                                XmlElement el_Einstellungen = doc.CreateElement("Einstellungen");
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").AppendChild(el_Einstellungen);
                            }
                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Einstellungen").SelectSingleNode("Sounds") == null)
                            {
                                XmlElement el_Sounds = doc.CreateElement("Sounds");
                                el_Sounds.InnerText = "Ein";
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Einstellungen").AppendChild(el_Sounds);
                            }
                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Einstellungen").SelectSingleNode("GPS") == null)
                            {
                                XmlElement el_GPS = doc.CreateElement("GPS");
                                el_GPS.InnerText = "Bedarf";
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Einstellungen").AppendChild(el_GPS);
                            }
                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Einstellungen").SelectSingleNode("Datensicherung") == null)
                            {
                                XmlElement el_Datensicherung = doc.CreateElement("Datensicherung");
                                el_Datensicherung.InnerText = "Nein";
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Einstellungen").AppendChild(el_Datensicherung);
                            }

                            // Removes the HA_ and HS_ entries from Holzdaten one by one. Each
                            // entry is looked up again before removal, and absent ones are
                            // skipped.
                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Rund") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Rund"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Schicht") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Schicht"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Mantel") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Mantel"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Hoehe") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HA_Hoehe"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Rund") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Rund"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Schicht") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Schicht"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Mantel") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Mantel"));

                            if (doc.SelectSingleNode("Konfiguration").
                                SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Hoehe") != null)
                                doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").RemoveChild(doc.SelectSingleNode("Konfiguration").
                                    SelectSingleNode("Daten").SelectSingleNode("Holzdaten").SelectSingleNode("HS_Hoehe"));

                            // Drops the two coordinate options from Holzdaten/Optionen when
                            // present. Optionen itself must exist, or the lookup throws.
                            if (node_konfig.SelectSingleNode("Daten").
                                SelectSingleNode("Holzdaten").SelectSingleNode("Optionen").SelectSingleNode("KoordinatenLos") != null)
                                node_konfig.SelectSingleNode("Daten").
                                    SelectSingleNode("Holzdaten").SelectSingleNode("Optionen").RemoveChild(node_konfig.SelectSingleNode("Daten").
                                    SelectSingleNode("Holzdaten").SelectSingleNode("Optionen").SelectSingleNode("KoordinatenLos"));

                            if (node_konfig.SelectSingleNode("Daten").
                                SelectSingleNode("Holzdaten").SelectSingleNode("Optionen").SelectSingleNode("KoordinatenPolter") != null)
                                node_konfig.SelectSingleNode("Daten").
                                    SelectSingleNode("Holzdaten").SelectSingleNode("Optionen").RemoveChild(node_konfig.SelectSingleNode("Daten").
                                    SelectSingleNode("Holzdaten").SelectSingleNode("Optionen").SelectSingleNode("KoordinatenPolter"));

                            // Converts each Holzsorte's single UmrFakt value into an UmrFaktoren
                            // list. The list holds one UmrFakt entry with Wert set to the old
                            // value, an empty Entr, and the range AHLvon 0 to AHLbis 99.99.
                            XmlNode node_Holzsorte = node_konfig.SelectSingleNode("Daten").
                                SelectSingleNode("Holzdaten").SelectSingleNode("Holzsorten");

                            XmlNodeList node_Holzsorten = node_Holzsorte.SelectNodes("Holzsorte");

                            for (int i = 0; i < node_Holzsorten.Count; i++)
                            {
                                string fakt = "";

                                if (node_Holzsorten[i].
                                    SelectSingleNode("UmrFakt") != null)
                                {
                                    fakt = node_Holzsorten[i].SelectSingleNode("UmrFakt").InnerText;
                                    node_Holzsorten[i].
                                        RemoveChild(node_Holzsorten[i].SelectSingleNode("UmrFakt"));
                                }

                                // An absent or empty UmrFakt yields no UmrFaktoren. An empty one
                                // has still been removed above.
                                if (fakt != "")
                                {
                                    XmlElement el_UmrFaktoren = doc.CreateElement("UmrFaktoren");
                                    XmlElement el_UmrFakt = doc.CreateElement("UmrFakt");
                                    XmlElement el_Wert = doc.CreateElement("Wert");
                                    el_Wert.InnerText = fakt;
                                    XmlElement el_Entr = doc.CreateElement("Entr");

                                    XmlElement el_AHLvon = doc.CreateElement("AHLvon");
                                    el_AHLvon.InnerText = "0";
                                    XmlElement el_AHLbis = doc.CreateElement("AHLbis");
                                    el_AHLbis.InnerText = "99.99";

                                    el_UmrFakt.AppendChild(el_Wert);
                                    el_UmrFakt.AppendChild(el_Entr);
                                    el_UmrFakt.AppendChild(el_AHLvon);
                                    el_UmrFakt.AppendChild(el_AHLbis);
                                    el_UmrFaktoren.AppendChild(el_UmrFakt);

                                    node_Holzsorten[i].
                                        AppendChild(el_UmrFaktoren);
                                }
                            }
                            
                            // The document is saved first because the text replacements that
                            // follow work on the raw file content rather than on nodes.
                            using (StreamWriter swr = new StreamWriter(filename, false, Encoding.UTF8))
                            {
                                XmlWriterSettings conf = new XmlWriterSettings();
                                conf.Indent = true;
                                conf.NewLineChars = "\r\n";
                                XmlWriter writer = XmlWriter.Create(swr, conf);
                                doc.Save(writer);
                                swr.Close();
                            }

                            using (StreamReader file2 = new StreamReader(filename, Encoding.UTF8))
                            {
                                string data = file2.ReadToEnd();
                                file2.Close();

                                // These are plain substring replacements over the whole file, so
                                // matches in element names, attributes and text all change.
                                // Replacing Kurztext> and Langtext> renames both opening and
                                // closing tags, turning Kurztext into Wert and Langtext into
                                // Auswahl.
                                string data2 = data.Replace(
                                    "Schicht-LAS", "Schicht-FL").Replace(
                                    "SchichtLas", "SchichtFL").Replace(
                                    "<Funktion>Aktivieren</Funktion>", "<Funktion>Lizenz</Funktion>").Replace(
                                    "Kurztext>", "Wert>").Replace(
                                    "Langtext>", "Auswahl>");

                                StreamWriter file3 = new StreamWriter(filename, false, Encoding.UTF8);
                                file3.Write(data2);
                                file3.Close();
                            }

                            // The tree is reloaded from the rewritten file and both cached nodes
                            // are reassigned. The in-memory document still holds the old names,
                            // and the later steps and ConvertHoehenTasten read through
                            // node_konfig.
                            doc = new XmlDocument();
                            doc.Load(filename);
                            node_konfig = doc.SelectSingleNode("Konfiguration");
                            node_struktur = node_konfig.SelectSingleNode("Struktur_Nr");
                                
                        }
                        // Step 17 to 18 renames the height survey parts of the interface and
                        // printout to their section survey counterparts.
                        if (str == "17")
                        {
                            str = "18";

                            node_struktur.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                            // Keys in the Listen-Auswahl/Menue tabs with function Höhen-Über get
                            // the new function and label. Every Taste must have Funktion and Text
                            // children, or the access throws.
                            XmlNodeList tabs = node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Auswahl").SelectSingleNode("Listen-Auswahl").SelectSingleNode("Menue").SelectNodes("Tab");

                            for (int i = 0; i < tabs.Count; i++)
                            {
                                XmlNodeList tasten = tabs[i].SelectNodes("Taste");
                                for (int j = 0; j < tasten.Count; ++j)
                                    if (tasten[j].SelectSingleNode("Funktion").InnerText == "Höhen-Über")
                                    {
                                        tasten[j].SelectSingleNode("Funktion").InnerText = "Sektions-Über";
                                        tasten[j].SelectSingleNode("Text").InnerText = "Sektions- Vermessung";
                                    }
                            }

                            RenameNode(node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Auswahl").SelectSingleNode("Hoehen-Uebersicht"), "Sektions-Uebersicht");

                            // The inner HV_Hochrechnung must be renamed before its parent. Its
                            // lookup path goes through the name Hoehenvermessung, which no longer
                            // exists once the parent is renamed.
                            RenameNode(node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Hoehenvermessung").SelectSingleNode("HV_Hochrechnung"), "SV_Hochrechnung");
                            RenameNode(node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Hoehenvermessung"), "Sektionsvermessung");

                            RenameNode(node_konfig.SelectSingleNode("Ausdruck").SelectSingleNode("Aufnahmeliste").SelectSingleNode("Hoehenvermessung"), "Sektionsvermessung");

                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Auswahl").SelectSingleNode("Sektions-Uebersicht").SelectSingleNode("Maskenname").InnerText = "Sektions-Übersicht";
                            // These assignments replace the whole content of each element with
                            // markup from the project resources, discarding what was there,
                            // including the SV_Hochrechnung renamed above. The Sektionsvermessung
                            // keyboard conversions below read SV_Hochrechnung/Funktionstasten from
                            // this new content, so that markup must supply it.
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").InnerXml = Properties.Resources.Oberflaeche_Sektionsvermessung;
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Auswahl").SelectSingleNode("Einstellungen").InnerXml = Properties.Resources.Auswahl_Einstellungen;

                            node_konfig.SelectSingleNode("Ausdruck").SelectSingleNode("Aufnahmeliste").SelectSingleNode("Sektionsvermessung").InnerXml = Properties.Resources.Aufnahmeliste_Sektionsvermessung;


                            // Applies the key renaming to all four keyboards of each measurement
                            // type. A missing type or keyboard element throws, and the whole
                            // upgrade is rolled back.
                            ConvertHoehenTasten("Rundholz", "Tastatur1");
                            ConvertHoehenTasten("Rundholz", "Tastatur2");
                            ConvertHoehenTasten("Rundholz", "Tastatur3");
                            ConvertHoehenTasten("Rundholz", "Tastatur4");
                            ConvertHoehenTasten("Schichtholz", "Tastatur1");
                            ConvertHoehenTasten("Schichtholz", "Tastatur2");
                            ConvertHoehenTasten("Schichtholz", "Tastatur3");
                            ConvertHoehenTasten("Schichtholz", "Tastatur4");
                            ConvertHoehenTasten("Mantelvermessung", "Tastatur1");
                            ConvertHoehenTasten("Mantelvermessung", "Tastatur2");
                            ConvertHoehenTasten("Mantelvermessung", "Tastatur3");
                            ConvertHoehenTasten("Mantelvermessung", "Tastatur4");
                            ConvertHoehenTasten("Sektionsvermessung", "Tastatur1");
                            ConvertHoehenTasten("Sektionsvermessung", "Tastatur2");
                            ConvertHoehenTasten("Sektionsvermessung", "Tastatur3");
                            ConvertHoehenTasten("Sektionsvermessung", "Tastatur4");

                            // Each step saves its result, which also recreates filename after it
                            // was moved to the backup.
                            using (StreamWriter swr = new StreamWriter(filename, false, Encoding.UTF8))
                            {
                                XmlWriterSettings conf = new XmlWriterSettings();
                                conf.Indent = true;
                                conf.NewLineChars = "\r\n";
                                XmlWriter writer = XmlWriter.Create(swr, conf);
                                doc.Save(writer);
                                swr.Close();
                            }
                        }
                        // Step to 19, reached straight from step 18 in the same call. It adds a
                        // Grid-ID and per-row Grid settings to each layout.
                        if (str == "17" || str == "18")
                        {
                            str = "19";
                            node_struktur.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                            // Vorbelegungen keys are converted only here, not in the previous
                            // step.
                            ConvertHoehenTasten("Vorbelegungen", "Tastatur1");
                            ConvertHoehenTasten("Vorbelegungen", "Tastatur2");
                            ConvertHoehenTasten("Vorbelegungen", "Tastatur3");
                            ConvertHoehenTasten("Vorbelegungen", "Tastatur4");

                            // A Grid-ID of 1 is inserted before Gesamthoehe in each of five Grid
                            // sections; when Gesamthoehe is missing, InsertBefore with a null
                            // reference appends the element at the end. A fresh element is created
                            // for each insertion because one node can have only one parent.
                            XmlElement el_Grid = doc.CreateElement("Grid-ID");
                            el_Grid.InnerText = "1";
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Rundholz").SelectSingleNode("Grid").InsertBefore(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Rundholz").SelectSingleNode("Grid").SelectSingleNode("Gesamthoehe"));
                            el_Grid = doc.CreateElement("Grid-ID");
                            el_Grid.InnerText = "1";
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Schichtholz").SelectSingleNode("Grid").InsertBefore(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Schichtholz").SelectSingleNode("Grid").SelectSingleNode("Gesamthoehe"));
                            el_Grid = doc.CreateElement("Grid-ID");
                            el_Grid.InnerText = "1";
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Mantelvermessung").SelectSingleNode("Grid").InsertBefore(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Mantelvermessung").SelectSingleNode("Grid").SelectSingleNode("Gesamthoehe"));
                            el_Grid = doc.CreateElement("Grid-ID");
                            el_Grid.InnerText = "1";
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").SelectSingleNode("Grid").InsertBefore(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").SelectSingleNode("Grid").SelectSingleNode("Gesamthoehe"));
                            el_Grid = doc.CreateElement("Grid-ID");
                            el_Grid.InnerText = "1";
                            node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("Grid").InsertBefore(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("Grid").SelectSingleNode("Gesamthoehe"));
                            // Each input row gets a Grid child right after Zeilenhoehe: the first
                            // row gets 1 and every later row gets nein, so three rows give 1,
                            // nein, nein. If Zeilenhoehe is missing, InsertAfter with a null
                            // reference puts Grid first.
                            for (int i = 0; i < node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Rundholz").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile").Count; ++i)
                            {
                                el_Grid = doc.CreateElement("Grid");
                                if (i == 0)
                                    el_Grid.InnerText = "1";
                                else
                                    el_Grid.InnerText = "nein";
                                node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Rundholz").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].InsertAfter(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Rundholz").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].SelectSingleNode("Zeilenhoehe"));
                            }
                            for (int i = 0; i < node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Schichtholz").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile").Count; ++i)
                            {
                                el_Grid = doc.CreateElement("Grid");
                                if (i == 0)
                                    el_Grid.InnerText = "1";
                                else
                                    el_Grid.InnerText = "nein";
                                node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Schichtholz").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].InsertAfter(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Schichtholz").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].SelectSingleNode("Zeilenhoehe"));
                            }
                            for (int i = 0; i < node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Mantelvermessung").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile").Count; ++i)
                            {
                                el_Grid = doc.CreateElement("Grid");
                                if (i == 0)
                                    el_Grid.InnerText = "1";
                                else
                                    el_Grid.InnerText = "nein";
                                node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Mantelvermessung").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].InsertAfter(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Mantelvermessung").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].SelectSingleNode("Zeilenhoehe"));
                            }
                            for (int i = 0; i < node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile").Count; ++i)
                            {
                                el_Grid = doc.CreateElement("Grid");
                                if (i == 0)
                                    el_Grid.InnerText = "1";
                                else
                                    el_Grid.InnerText = "nein";
                                node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].InsertAfter(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").SelectSingleNode("Eingabezeilen").SelectNodes("Zeile")[i].SelectSingleNode("Zeilenhoehe"));
                            }
                            // Vorbelegungen keeps its rows in two separate lists, EingabezeilenR
                            // and EingabezeilenS. Each list starts its own numbering, so the first
                            // row of both gets 1.
                            for (int i = 0; i < node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("EingabezeilenR").SelectNodes("Zeile").Count; ++i)
                            {
                                el_Grid = doc.CreateElement("Grid");
                                if (i == 0)
                                    el_Grid.InnerText = "1";
                                else
                                    el_Grid.InnerText = "nein";
                                node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("EingabezeilenR").SelectNodes("Zeile")[i].InsertAfter(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("EingabezeilenR").SelectNodes("Zeile")[i].SelectSingleNode("Zeilenhoehe"));
                            }
                            for (int i = 0; i < node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("EingabezeilenS").SelectNodes("Zeile").Count; ++i)
                            {
                                el_Grid = doc.CreateElement("Grid");
                                if (i == 0)
                                    el_Grid.InnerText = "1";
                                else
                                    el_Grid.InnerText = "nein";
                                node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("EingabezeilenS").SelectNodes("Zeile")[i].InsertAfter(el_Grid, node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Vorbelegungen").SelectSingleNode("EingabezeilenS").SelectNodes("Zeile")[i].SelectSingleNode("Zeilenhoehe"));
                            }

                            using (StreamWriter swr = new StreamWriter(filename, false, Encoding.UTF8))
                            {
                                XmlWriterSettings conf = new XmlWriterSettings();
                                conf.Indent = true;
                                conf.NewLineChars = "\r\n";
                                XmlWriter writer = XmlWriter.Create(swr, conf);
                                doc.Save(writer);
                                swr.Close();
                            }
                        }
                        // Step 19 to 20 removes Ausdruck/Briefkopf/Kopf, checking each level so
                        // that a missing part is skipped rather than throwing.
                        if (str == "19")
                        {
                            str = "20";
                            node_struktur.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                            if (doc.SelectSingleNode("Konfiguration").SelectSingleNode("Ausdruck") != null)
                                if (doc.SelectSingleNode("Konfiguration").SelectSingleNode("Ausdruck").SelectSingleNode("Briefkopf") != null)
                                    if (doc.SelectSingleNode("Konfiguration").SelectSingleNode("Ausdruck").SelectSingleNode("Briefkopf").SelectSingleNode("Kopf") != null)
                                        doc.SelectSingleNode("Konfiguration").SelectSingleNode("Ausdruck").SelectSingleNode("Briefkopf").RemoveChild(doc.SelectSingleNode("Konfiguration").SelectSingleNode("Ausdruck").SelectSingleNode("Briefkopf").SelectSingleNode("Kopf"));

                            using (StreamWriter swr = new StreamWriter(filename, false, Encoding.UTF8))
                            {
                                XmlWriterSettings conf = new XmlWriterSettings();
                                conf.Indent = true;
                                conf.NewLineChars = "\r\n";
                                XmlWriter writer = XmlWriter.Create(swr, conf);
                                doc.Save(writer);
                                swr.Close();
                            }
                        }

                        // This final pass runs after any migration: the saved file is read back
                        // and every element without children is rewritten in short form.
                        using (StreamReader file2 = new StreamReader(filename, Encoding.UTF8))
                        {
                            doc = new XmlDocument();

                            doc.Load(file2);
                            file2.Close();
                            

                            using (StreamWriter swr = new StreamWriter(filename, false, Encoding.UTF8))
                            {
                                // Collapsing runs on the in-memory tree after the writer has
                                // already truncated the file, so the content must already be
                                // loaded at this point.
                                CollapseEmptyElements(doc);

                                XmlWriterSettings conf = new XmlWriterSettings();
                                conf.Indent = true;
                                conf.NewLineChars = "\r\n";
                                XmlWriter writer = XmlWriter.Create(swr, conf);
                                doc.Save(writer);
                                swr.Close();
                            }

                        }

                        return 1;
                    }

                    
                }
            }
            catch (Exception)
            {
                // Any .old file present is treated as the backup: filename is deleted and the
                // backup is moved back into its place. File.Delete ignores a missing filename, as
                // happens when the failure came before any step saved.
                if (File.Exists(filename + ".old"))
                {
                    File.Delete(filename);
                    FileMove(filename + ".old", filename);
                }
                return 2;
            }

            // Reached when the assembly build is not greater than the stored one; the file and any
            // backup are left untouched.
            return 0;

        }

        /// <summary>
        /// Thin wrapper over File.Copy; owerwrite is passed through as the overwrite flag.
        /// </summary>
        public static void FileCopy(string src, string dst, bool owerwrite)
        {
            System.IO.File.Copy(src, dst, owerwrite);
        }
        /// <summary>
        /// Thin wrapper over File.Move, which throws when dst already exists, so callers in this
        /// class delete the target first.
        /// </summary>
        public static void FileMove(string src, string dst)
        {
            System.IO.File.Move(src, dst);
        }

        /// <summary>
        /// Marks an element as empty when it has no child nodes, then recurses into element
        /// children only; text, comments and other node kinds are left alone. An element with
        /// IsEmpty set is written as a self-closing tag.
        /// </summary>
        private static void DoCollapseEmptyElements(XmlElement node)
        {
            // IsEmpty is set only when there are no children, since setting it to true removes all
            // children.
            if (!node.IsEmpty && node.ChildNodes.Count == 0)
                node.IsEmpty = true;
            foreach (XmlNode child in node.ChildNodes)
                if (child.NodeType == XmlNodeType.Element)
                    DoCollapseEmptyElements((XmlElement)child);
        }

        /// <summary>
        /// Reparses the document from its own serialized markup, so the tree is rebuilt from the
        /// current content, then walks it from the root element.
        /// </summary>
        public static void CollapseEmptyElements(XmlDocument doc)
        {
            doc.LoadXml(doc.InnerXml);
            DoCollapseEmptyElements(doc.DocumentElement);
        }

        /// <summary>
        /// Replaces an element with a new one of another name in the same document, moving over all
        /// attributes and children and keeping its position in the parent. Returns the new element,
        /// or null for a non-element node. A null node throws, and the new element is created
        /// without a namespace.
        /// </summary>
        public static XmlNode RenameNode(XmlNode node, string qualifiedName)
        {
            if (node.NodeType == XmlNodeType.Element)
            {
                XmlElement element = (XmlElement)node;
                XmlElement newElement = node.OwnerDocument.CreateElement(qualifiedName);
                while (element.HasAttributes)
                {
                    // Removing the attribute from the old element frees it to be set on the new
                    // one. Taking index 0 each time drains the collection, so with three
                    // attributes the loop runs three times.
                    newElement.SetAttributeNode(element.RemoveAttributeNode(element.Attributes[0]));
                }
                while (element.HasChildNodes)
                {
                    // AppendChild detaches the node from its old parent, so FirstChild advances on
                    // each pass until the element is empty, and child order is preserved.
                    newElement.AppendChild(element.FirstChild);
                }
                // A detached element is not placed anywhere; only the returned element carries the
                // result.
                if (element.ParentNode != null)
                {
                    element.ParentNode.ReplaceChild(newElement, element);
                }
                return newElement;
            }
            return null;
        }
        /// <summary>
        /// Renames height-survey keys to section-survey keys on one keyboard of one measurement
        /// type. It reads through node_konfig, so it works only after node_konfig points at the
        /// current document. Sektionsvermessung keeps its keyboards one level deeper, under
        /// SV_Hochrechnung.
        /// </summary>
        private void ConvertHoehenTasten(string type, string tastatur)
        {
            XmlNodeList tasten;
            if (type == "Sektionsvermessung")
                tasten = node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode("Sektionsvermessung").SelectSingleNode("SV_Hochrechnung").SelectSingleNode("Funktionstasten").SelectSingleNode(tastatur).SelectNodes("Taste");
            else
                tasten = node_konfig.SelectSingleNode("Oberflaeche").SelectSingleNode(type).SelectSingleNode("Funktionstasten").SelectSingleNode(tastatur).SelectNodes("Taste");

            for (int i = 0; i < tasten.Count; ++i)
            {
                // Höhen-Über becomes Sektions-Über and Höhen-Neu becomes Sektions-Neu, both
                // labelled Sektionen. The two checks cannot both match one key, because the first
                // writes a value the second does not test for. Each Taste needs Funktion and Text
                // children.
                if (tasten[i].SelectSingleNode("Funktion").InnerText == "Höhen-Über")
                {
                    tasten[i].SelectSingleNode("Funktion").InnerText = "Sektions-Über";
                    tasten[i].SelectSingleNode("Text").InnerText = "Sektionen";
                }
                if (tasten[i].SelectSingleNode("Funktion").InnerText == "Höhen-Neu")
                {
                    tasten[i].SelectSingleNode("Funktion").InnerText = "Sektions-Neu";
                    tasten[i].SelectSingleNode("Text").InnerText = "Sektionen";
                }
            }
        }
    }
}
