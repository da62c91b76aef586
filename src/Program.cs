/*
 * Builds two stock CSV files for a dealer, one for parts and one for vehicles, and uploads each to
 * an FTP server over SSL. Main fixes date formats, loads settings from hdv.config beside the
 * executable (adding any missing key it reads with its built-in default), decrypts database
 * credentials from cv_opc.xml, validates the dealer code and temp folder, then decides whether to
 * run. gen_HDV calls gen_pliki, which queries MySQL, writes both CSVs into the temp folder and
 * passes each to send_one for a delete-then-upload. Only when that whole chain succeeds is
 * data_last rewritten in hdv.config. All settings sit in static fields that Main must fill before
 * gen_pliki builds its connection string from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Reflection;
using System.Configuration;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using MySql.Data.MySqlClient;


namespace hdv_transfer
{
    class Program
    {
        private static string ver = "1.01";

        /// <summary>
        /// Working folder for the generated CSVs. Main exits if it does not exist, and nothing here
        /// creates it.
        /// </summary>
        private static string pth_temp = "c:\\obvavan\\temp";
        /// <summary>
        /// Compared as a number with (int)DayOfWeek, where Sunday is 0 and Saturday is 6. "7" means
        /// every day, and any other text is forced to "0" by the switch in Main.
        /// </summary>
        private static string dzien_raportu = "7";

        /// <summary>
        /// Must be exactly six characters or Main stops. It starts each file name and fills the
        /// first column of every CSV row.
        /// </summary>
        private static string dealer_kod = "123456";
        private static string dealer_nazwa = "Przykładowy Dealer Sp.z o.o.";
        /// <summary>
        /// gen_pliki parses this to an int. 9999, zero, a negative value or non-numeric text all
        /// turn the supplier filter off.
        /// </summary>
        private static string hdv_kod = "1000"; // dostawca oznaczony jako HD jezeli pusty wszyscy HD
        /// <summary>
        /// Replaced by today's date in yyyy-MM-dd form after every fully successful run of gen_HDV.
        /// </summary>
        private static string data_last = "1410-07-15";
        /// <summary>
        /// Folder that holds cv_opc.xml with the encrypted database connection values.
        /// </summary>
        private static string cv_system_pth = "c:\\obvavan\\cv_system";

        /// <summary>
        /// Passphrase passed to Decrypt. With hashing on, its MD5 digest becomes the 16-byte
        /// TripleDES key, so it must match the key used to produce cv_opc.xml.
        /// </summary>
        private const string KEY = "CONFIG_KEY_PLACEHOLDER";

        /// <summary>
        /// Entries that do not parse to a positive integer are dropped when gen_pliki builds its
        /// FIND_IN_SET list.
        /// </summary>
        private static string mag_lista = "1,2,3,4,5,6,7,8,9,10,11,12,13,14,15"; // lista magazynow
        /// <summary>
        /// Each non-empty entry becomes a LIKE '%entry%' test on marka, and the tests are ORed. An
        /// empty list removes the brand filter.
        /// </summary>
        private static string mar_lista = "HD,Harley";
        /// <summary>
        /// Each non-empty entry must equal status exactly. The tests are ORed and the entries are
        /// not trimmed.
        /// </summary>
        private static string stat_lista = "MAG,MA1,DPZ,SPR"; // statusy SPR, MAG, MA1, DPZ
        /// <summary>
        /// FTP host. It can be overridden by the hdv_host key in hdv.config.
        /// </summary>
        private static string hdv_host = "203.0.113.10";
        /// <summary>
        /// hdv_user and hdv_pass are assigned fixed values in Main before any upload, and
        /// hdv.config has no keys for them.
        /// </summary>
        private static string hdv_user = "nazwa_usera";
        private static string hdv_pass = "haslo_usera";
        private static string hdv_path = "folder_na_host";

        /// <summary>
        /// These defaults apply only when cv_opc.xml yields no row. Otherwise they are replaced by
        /// decrypted values, and a blank name_port leaves Port out of the connection string.
        /// </summary>
        private static string name_host = "nazwa_serwera";
        private static string name_baza = "nazwa_bazy";
        private static string name_user = "user";
        private static string name_pass = "pass";
        private static string name_port = "3306";
        
        /// <summary>
        /// baza and its single table tab_par exist only to load cv_opc.xml through ReadXml.
        /// </summary>
        private static DataSet baza;
        private static DataTable tab_par;




        #region Main
        static void Main(string[] args)
        {
            // The current culture is read-only, so a writable clone is changed and installed.
            // ToShortDateString then gives yyyy-MM-dd for data_last and for console output.
            System.Globalization.CultureInfo cul = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
            cul.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
            cul.DateTimeFormat.LongDatePattern = "yyyy-MM-dd HH:mm:ss";
            System.Threading.Thread.CurrentThread.CurrentCulture = cul;

            Console.Clear();
            Console.WriteLine("HDV-transfer v." + ver + " ");
            Console.WriteLine();

            string tryb_pracy = "MANUAL";
            // AUTO is selected only by exactly one argument equal to AUTO in any letter case.
            // Extra arguments keep MANUAL.
            if(args.Length == 1 && args[0].ToUpper() == "AUTO") tryb_pracy = "AUTO";

            Console.WriteLine("- tryb pracy: " + tryb_pracy);
            Console.WriteLine();

            // The config path is resolved from the executable's folder, not the working directory,
            // so scheduled runs find the same file.
            string cfg_pth = System.IO.Path.Combine(
                                   System.IO.Path.GetDirectoryName(
                                       System.Reflection.Assembly.GetExecutingAssembly().Location
                                    ),
                                    "hdv.config"
                                   );

            // odczyt parametrow z CONFIG
            System.Configuration.ExeConfigurationFileMap configFile = new System.Configuration.ExeConfigurationFileMap();
            configFile.ExeConfigFilename = cfg_pth;
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, System.Configuration.ConfigurationUserLevel.None);
            
            bool need_save = false;
            try
            {
                // The indexer returns null for an absent key, so .Value throws and the catch adds
                // the default and marks the file for saving. A key that is present but empty keeps
                // the empty string. The blocks below repeat this pattern for each key.
                cv_system_pth = config.AppSettings.Settings["cv_system_pth"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("cv_system_pth", cv_system_pth);
                need_save = true;
            }

            try
            {
                pth_temp = config.AppSettings.Settings["pth_temp"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("pth_temp", pth_temp);
                need_save = true;
            }

            try
            {
                // Any text is accepted here. The switch further down maps unknown values to
                // Sunday.
                dzien_raportu = config.AppSettings.Settings["dzien_raportu"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("dzien_raportu", dzien_raportu);
                need_save = true;
            }

            try
            {
                mag_lista = config.AppSettings.Settings["mag_lista"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("mag_lista", mag_lista);
                need_save = true;
            }

            try
            {
                mar_lista = config.AppSettings.Settings["mar_lista"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("mar_lista", mar_lista);
                need_save = true;
            }

            try
            {
                stat_lista = config.AppSettings.Settings["stat_lista"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("stat_lista", stat_lista);
                need_save = true;
            }

            try
            {
                // Length is checked only after all settings are loaded and displayed.
                dealer_kod = config.AppSettings.Settings["dealer_kod"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("dealer_kod", dealer_kod);
                need_save = true;
            }
            try
            {
                hdv_kod = config.AppSettings.Settings["hdv_kod"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("hdv_kod", hdv_kod);
                need_save = true;
            }

            try
            {
                data_last = config.AppSettings.Settings["data_last"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("data_last", data_last);
                need_save = true;
            }

            try
            {
                hdv_host = config.AppSettings.Settings["hdv_host"].Value.ToString().Trim();
            }
            catch
            {
                config.AppSettings.Settings.Add("hdv_host", hdv_host);
                need_save = true;
            }

            // The file is saved once, and only when a key was added, so an existing complete file
            // is never rewritten here.
            if (need_save) config.Save();

            // Column names must match the element names in cv_opc.xml. ReadXml fills only these
            // declared columns.
            baza = new DataSet("CV_SYSTEM");
                tab_par = baza.Tables.Add("c_opc");
                    tab_par.Columns.Add("line_adr1", typeof(string));
                    tab_par.Columns.Add("line_adr2",typeof(string));
                    tab_par.Columns.Add("line_adr3",typeof(string));
                    tab_par.Columns.Add("line_adr4",typeof(string));
                    tab_par.Columns.Add("line_nip",typeof(string));

                    tab_par.Columns.Add("sq_name",typeof(string));
                    tab_par.Columns.Add("sq_port",typeof(string));
                    tab_par.Columns.Add("sq_baza",typeof(string));
                    tab_par.Columns.Add("sq_user",typeof(string));
                    tab_par.Columns.Add("sq_pass",typeof(string));

            string fn = System.IO.Path.Combine(cv_system_pth, "cv_opc.xml");
            DataRow par_row = null;
                    if (File.Exists(fn))
            {
                try
                {
                    // A malformed file is ignored here. The empty table is then reported by the
                    // check below.
                    tab_par.ReadXml(fn);
                }
                catch { } // pomijam blad

                if (tab_par.Rows.Count == 0)
                {
                    Console.WriteLine("Problem z odczytem parametrów...");
                }
                else
                {
                    // Only the first row of cv_opc.xml is used.
                    par_row = tab_par.Rows[0];
                }
            }
            else
            {
                Console.WriteLine("Brak dostępu do pliku parametrów... (" + fn + ")");
            }
            if (par_row != null)
            {
                par_row["line_adr1"]= "";
                par_row["line_adr2"] = "";
                par_row["line_adr3"] = "";
                par_row["line_nip"] = "";

                // Decrypt returns "" on bad Base64 or a failed decryption, so a damaged value
                // gives an empty host, database, user or password. The port is stored unencrypted.
                name_host = Decrypt(par_row["sq_name"].ToString(),true,KEY);
                name_port = par_row["sq_port"].ToString();
                name_baza = Decrypt(par_row["sq_baza"].ToString(), true, KEY);
                name_user = Decrypt(par_row["sq_user"].ToString(), true, KEY);
                name_pass = Decrypt(par_row["sq_pass"].ToString(), true, KEY);

                // The port goes into the string only when set, for example Port = 3307. Without it
                // the client library uses its default.
                string cs1 = "Server = '" + name_host + "'; Database = '" + name_baza + "'; Uid = '" + name_user + "'; Pwd = '" + name_pass + "';";
                if (name_port.Length > 0) cs1 = "Server = '" + name_host + "'; Port = " + name_port + "; Database = '" + name_baza + "'; Uid = '" + name_user + "'; Pwd = '" + name_pass + "';";

                // get_par returns null when the connection cannot be opened, and dealer_nazwa then
                // keeps its default.
                DataRow par = get_par(cs1);
                if (par != null)
                    dealer_nazwa = par["line_adr1"].ToString() + " " + par["line_adr2"].ToString() + " " + par["line_adr3"].ToString();
            }

            // FTP login values are fixed here after the config is read, so only the host can
            // change between installations.
            hdv_user = "dealer_ftp";
            hdv_path = "uploads";
            hdv_pass = "HDV_PASSWORD_PLACEHOLDER";

            // The password is not printed.
            Console.WriteLine("Nazwa serwera: " + name_host);
            Console.WriteLine("Nazwa bazy: " + name_baza);
            Console.WriteLine("Login użytkownika: " + name_user);
            if (name_port.Length > 0) Console.WriteLine("Port: " + name_port);
            

            Console.WriteLine("Folder plików tymczasowych: " + pth_temp);
            Console.WriteLine("Nazwa dealera: " + dealer_nazwa);
            Console.WriteLine("Kod dealera: " + dealer_kod);
            Console.WriteLine("Kod dostawcy Harley w kartotece towarów MGZ: " + hdv_kod + " " + (hdv_kod == "9999" ? "(wszyscy dostawcy)" : ""));
            Console.WriteLine("Numery analizowanych magazynów: " + mag_lista);
            Console.WriteLine("Marka analizowanych pojazdów: " + mar_lista);
            Console.WriteLine("Status analizowanych pojazdów: " + stat_lista);
            string dr = "nieznany";
            // Example: "3" shows Wednesday. "8" falls to default, shows Sunday and rewrites
            // dzien_raportu to "0", so Convert.ToInt16 in AUTO mode always gets a number from 0 to
            // 7.
            switch (dzien_raportu)
            {
                case "7": dr = "Codziennie";break;
                case "0": dr = "Niedziela";break;
                case "1": dr = "Poniedziałek"; break;
                case "2": dr = "Wtorek"; break;
                case "3": dr = "Środa"; break;
                case "4": dr = "Czwartek"; break;
                case "5": dr = "Piątek"; break;
                case "6": dr = "Sobota"; break;
                default: dr = "Niedziela"; dzien_raportu = "0";break;
            }
            Console.WriteLine("Dzień raportu automatycznego: " + dr);

            Console.WriteLine();
            // Used only for display. gen_pliki reads DateTime.Now again for the file names.
            DateTime dt = DateTime.Now;
            Console.WriteLine("Transfer stanów na dzień : " + dt.ToShortDateString());
            Console.WriteLine();
            
            Console.WriteLine();



            // walidacja konfiguracji
            if(dealer_kod.Length != 6)
            {
                // In AUTO mode it returns without waiting for a key, so an unattended run never
                // blocks.
                Console.WriteLine("Kod dealera ma mieć dokładnie sześć znaków a w parametrach wpisano: " + dealer_kod);
                Console.WriteLine();
                if (tryb_pracy == "MANUAL")
                {
                    Console.WriteLine("\n\nWciśnij ENTER...");
                    Console.ReadKey();
                }
                return;
            }

            // The folder must already exist, because File.WriteAllText in gen_pliki does not
            // create directories.
            if (!System.IO.Directory.Exists(pth_temp))
            {
                Console.WriteLine("Nie istnieje folder roboczy: " + pth_temp + Environment.NewLine + "Utwórz folder roboczy!!!");
                Console.WriteLine();
                if (tryb_pracy == "MANUAL")
                {
                    Console.WriteLine("\n\nWciśnij ENTER...");
                    Console.ReadKey();
                }
                return;
            }


            if (tryb_pracy == "MANUAL")
            {
                // Only 't' or 'T' proceeds. Any other key skips the whole block, and Main ends
                // with no pause.
                Console.Write("Czy mam wygenerować raport? (T/N): ");
                ConsoleKeyInfo k1 = Console.ReadKey();
                if ((k1.KeyChar == 't') || (k1.KeyChar == 'T'))
                {
                    Console.WriteLine("\n\nGenerowanie raportu...");
                    // gen_HDV is false if the database, either query or either upload failed.
                    if (!gen_HDV())
                    {
                        Console.WriteLine("Nie udało się wygenerować raportu, wciśnij ENTER");
                    }
                    else
                    {
                        Console.WriteLine("\n\nGotowe, wciśnij ENTER...");
                    }
                    Console.ReadKey();
                    return;
                }
            }
            else
            {
                // The report runs on the first day of any month, on the configured weekday, or
                // daily when dzien_raportu is "7". Example: on a Wednesday dw is 3, and "3"
                // matches.
                int dw = (int)DateTime.Now.DayOfWeek;
                // jest 1-wszy dzien miesiaca to robie raport:
                if(DateTime.Now.Day == 1
                    || // lub dzien raportow
                    (
                      (dw == Convert.ToInt16(dzien_raportu)
                        // lub wybrano raport codzienny
                        ||
                        dzien_raportu == "7"
                      ) 
                    )
                  )
                {
                    if (!gen_HDV())
                    {
                        // Returning without a key press lets a scheduler see the process end.
                        Console.WriteLine("Nie udało się wygenerować raportu");
                        return;
                    }
                }
                else
                {
                    Console.WriteLine(DateTime.Now.ToString()+" - to nie jest właściwy dzień na generowanie raportu..."); 
                    return;
                }
            }
        }
        #endregion

        #region HDV and File-Gen
        /// <summary>
        /// Runs gen_pliki and, only when it returns true, reopens hdv.config and stores today's
        /// date under data_last. The Configuration object from Main is local to Main, so the file
        /// is opened again here.
        /// </summary>
        private static bool gen_HDV()
        {
            if (gen_pliki())
            {
                // odczyt parametrow z CONFIG
                string cfg_pth = System.IO.Path.Combine(
                                       System.IO.Path.GetDirectoryName(
                                           System.Reflection.Assembly.GetExecutingAssembly().Location
                                        ),
                                        "hdv.config"
                                       );

                System.Configuration.ExeConfigurationFileMap configFile = new System.Configuration.ExeConfigurationFileMap();
                configFile.ExeConfigFilename = cfg_pth;
                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, System.Configuration.ConfigurationUserLevel.None);
                // Removing the key before Add leaves data_last holding only the new value.
                config.AppSettings.Settings.Remove("data_last");
                // Written as yyyy-MM-dd because Main installed that short date pattern on this
                // thread.
                config.AppSettings.Settings.Add("data_last", DateTime.Now.ToShortDateString());
                    config.Save();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true only if the connection opened, both queries filled and both uploads
        /// succeeded. Both CSVs are written whenever the queries succeeded, even if an upload then
        /// fails.
        /// </summary>
        private static bool gen_pliki()
        {
            int dostawca = 0;
            try
            {
                // A parse failure leaves dostawca at 0, which disables the supplier filter below.
                dostawca = Convert.ToInt32(hdv_kod);
            }
            catch { }

            bool ret = false;

            string qr = "";

            // Built the same way as the string Main passes to get_par, using the decrypted name_*
            // fields.
            string cs = "Server = '" + name_host + "'; Database = '" + name_baza + "'; Uid = '" + name_user + "'; Pwd = '" + name_pass + "';";
            if (name_port.Length > 0) cs = "Server = '" + name_host + "'; Port = " + name_port + "; Database = '" + name_baza + "'; Uid = '" + name_user + "'; Pwd = '" + name_pass + "';";

            // ANALIZA STANOW W CONF.SPS
            DataTable mgzt = new DataTable();
            DataTable sps_t = new DataTable();

                MySqlConnection conn = new MySqlConnection(cs);
                    qr = "";
                    // Open errors are swallowed. The State check below decides, and a closed
                    // connection leaves ret false, so no files are written.
                    try
                    {
                        conn.Open();
                    }
                    catch
                    {
                    }

                    if (conn.State == ConnectionState.Open)
                    {
                        ret = true;
                    // MAGAZYN
                        System.Console.WriteLine(tms() + "Analiza danych CV_MGZ");
                        // analiza stanów magazynowych
                        // lista mag:
                        string[] mgz_lst = mag_lista.Split(',');
                        // Example: mag_lista "1,2,x,0,5" gives msk "1,2,5,". x and 0 are skipped,
                        // and every kept number is followed by a comma.
                        string msk = "";
                        for (int i = 0; i < mgz_lst.Length; i++)
                        {
                            int mg = 0;
                            try
                            {
                                mg = Convert.ToInt32(mgz_lst[i]);
                            }
                            catch { }
                            if (mg > 0)
                                msk += mg.ToString() + ",";
                        }

                    // For each catalogue item, this sums stan over MGZ_MAGAZYN rows with the same
                    // indeks whose magazyn is in msk. IFNULL turns "no rows" into 0, and HAVING
                    // stan>0 drops items whose total is zero or negative.
                    qr = "SELECT tk.kod_prod, tk.dostawca, IFNULL((SELECT SUM(stan) FROM MGZ_MAGAZYN WHERE indeks=tk.indeks AND FIND_IN_SET(magazyn,'" + msk + "')),0) AS stan ";
                    qr += "FROM MGZ_KATALOG tk ";
                    // Example: hdv_kod "1000" adds WHERE tk.dostawca=1000. "9999" keeps every
                    // supplier.
                    if (dostawca > 0 && dostawca != 9999)
                    {
                        qr += " WHERE tk.dostawca=" + dostawca.ToString() + " ";
                    }
                    qr += "HAVING stan>0";

                        MySqlDataAdapter da1 = new MySqlDataAdapter(qr, conn);
                        try
													{
                            // A failed parts query sets ret false but still lets the vehicle query
                            // run.
                            da1.Fill(mgzt);
													}
													catch
													{
														ret = false;
													}

                    // POJAZDY
                        System.Console.WriteLine(tms() + "Analiza danych CV_SPS");
                        // analiza stanów pojazdow
                        string[] mar_lst = mar_lista.Split(',');
                    // Example: mar_lista "A,,B" gives "marka LIKE @mar0 OR marka LIKE @mar2 " with
                    // values "%A%" and "%B%". Skipped empty entries leave gaps in the numbering,
                    // which is fine because names only need to be unique.
                    string mrs = "";
                    List<MySqlParameter> prms = new List<MySqlParameter>();
                    for(int i=0;i<mar_lst.Length;i++)
                    {
                        if (mar_lst[i].Length > 0)
                        {
                            if (mrs.Length > 0) mrs += "OR ";
                            mrs += "marka LIKE @mar" + i.ToString() + " ";
                            prms.Add(new MySqlParameter("@mar" + i.ToString(), "%" + mar_lst[i].Trim() + "%"));
                        }
                    }

                    // Statuses use the @st prefix, so they can share one parameter list with the
                    // @mar brand parameters without clashing.
                    string[] stat_lst = stat_lista.Split(',');
                    string sts = "";
                    for(int i=0;i<stat_lst.Length;i++)
                    {
                        if (stat_lst[i].Length > 0)
                        {
                            if (sts.Length > 0) sts += "OR ";
                            sts += "status=@st" + i.ToString() + " ";
                            prms.Add(new MySqlParameter("@st" + i.ToString(), stat_lst[i]));
                        }
                    }


                    // The status group is always added, and the brand group only when at least one
                    // brand is listed.
                    qr = "SELECT nr_nadwoz ";
                    qr += "FROM SPS_POJAZDY ";
                    qr += "WHERE (" + sts + ") ";
                    if (mrs.Length>0) qr += "AND (" + mrs + ")";

                        MySqlDataAdapter da2 = new MySqlDataAdapter(qr, conn);
                        // The parameters are attached to the adapter's SELECT command, which Fill
                        // executes.
                        da2.SelectCommand.Parameters.AddRange(prms.ToArray());
                        try
													{
                            da2.Fill(sps_t);
													}
													catch
													{
														ret = false;
													}

                    }
                // Closed after both queries, whether or not Open succeeded.
                conn.Close();


            if (ret) // mam dane do raportu wiec proboje zapisać na ftp
            {
                // The file name is dealer_kod plus a yyMMdd stamp of today, so a second run on the
                // same day overwrites the local files.
                string fn = dealer_kod + "_" + DateTime.Now.ToString("yyMMdd");
                string tresc = "";

                string pth_parts = Path.Combine(pth_temp, fn + "_PARTS.CSV");
                // Rows with an empty kod_prod are skipped. Commas in part numbers become dots so
                // they cannot split a column.
                tresc = "DealerNumber,PartNumber,Quantity"+Environment.NewLine;
                for(int i=0;i<mgzt.Rows.Count;i++)
                {
                    DataRow dr = mgzt.Rows[i];
                    // The SUM from MySQL is converted to decimal for show_ilosc.
                    decimal stan = Convert.ToDecimal(dr["stan"]);
                    string _partNumber = dr["kod_prod"].ToString();
                    if (_partNumber.Length > 0)
                    {
                        // Example: dealer 123456, part "AB,1", stan 2.5000 gives
                        // "123456,AB.1,2.5". The culture's decimal comma, if any, is also turned
                        // into a dot.
                        tresc += dealer_kod + "," + _partNumber.Replace(",", ".") + "," + show_ilosc(stan).Replace(",", ".") + Environment.NewLine;
                    }
                }
                File.WriteAllText(pth_parts, tresc);


                // Each vehicle row is one VIN with quantity 1, so a decimal 1 prints as "1".
                string pth_bikes = Path.Combine(pth_temp, fn + "_BIKES.CSV");
                tresc = "DealerNumber,VIN,Quantity"+Environment.NewLine;
                for(int i=0;i<sps_t.Rows.Count;i++)
                {
                    DataRow dr = sps_t.Rows[i];
                    decimal stan = 1;
                    tresc += dealer_kod + "," + dr["nr_nadwoz"].ToString().Replace(",",".") + "," + stan.ToString().Replace(",", ".") + Environment.NewLine;
                }
                File.WriteAllText(pth_bikes, tresc);




                System.Console.WriteLine("Wygenerowano: " + Environment.NewLine + pth_parts + Environment.NewLine + pth_bikes);
                if (ret)
                {
                    // The parts file is sent first. With &&, the vehicle file is not sent if the
                    // parts upload fails.
                    if (send_one(pth_parts)&& send_one(pth_bikes)) ret = true; else ret = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns il with trailing zeros removed, keeping up to four decimals. il_c is il rounded
        /// to four places, and each trailing '0' found drops one decimal from the format. Example:
        /// 12.5000 removes three zeros and formats with "###0.0" as "12.5". 3.0000 removes all four
        /// and gives "3". 1.23456 ends in '6' and keeps "1.2346". Zero uses the third section and
        /// prints "0", while negatives print with "- " before the digits.
        /// </summary>
        private static string show_ilosc(decimal il)
        {
            string ret = "{0:###0.0000;- ###0.0000;0}";
            string il_c = il.ToString("#0.0000");
            int lp = il_c.Length;
            if (il_c.Substring(lp - 1, 1) == "0")
            {
                ret = "{0:###0.000;- ###0.000;0}";
                lp--;
                if (il_c.Substring(lp - 1, 1) == "0")
                {
                    ret = "{0:###0.00;- ###0.00;0}";
                    lp--;
                    if (il_c.Substring(lp - 1, 1) == "0")
                    {
                        ret = "{0:###0.0;- ###0.0;0}";
                        lp--;
                        if (il_c.Substring(lp - 1, 1) == "0")
                        {
                            ret = "{0:###0;- ###0;0}";
                        }
                    }
                }
            }

            return string.Format(ret,il);
        }

        #endregion
        #region send_HD
        private static bool send_one(string plk)
        {
            // The test uppercases the whole local path, including pth_temp, and any path
            // containing PARTS goes to partstock.
            string dir = "/files/" + ((plk.ToUpper().Contains("PARTS")) ? "partstock" : "bikestock" ) + "/";

            bool ret = true;

            string pl2 = Path.GetFileName(plk);
            System.Console.WriteLine("");
            System.Console.WriteLine(tms() + "Zapis na serwer FTP: " + pl2);
            // Deleting the old copy first lets the upload replace it. FTP_DeleteFile swallows its
            // own request errors, so a file missing on the server does not stop the upload.
            FTP_DeleteFile(hdv_host, hdv_user, hdv_pass, dir, pl2);
            

            // Only the upload result decides the return value.
            ret = FTP_UploadFile(hdv_host, hdv_user, hdv_pass, dir, pl2,plk);
            System.Console.WriteLine(tms() + "Status transferu: " + ((ret) ? "OK" : "nieudany..."));


            return ret;
        }
        #endregion
        #region PRZYDAĆ SIĘ
        /// <summary>
        /// Keeps only uppercase ASCII letters and digits, in order. Example: "ab-12X" gives "12X",
        /// because lowercase letters and punctuation are dropped.
        /// </summary>
        private static string hdv_ozn(string ozn)
        {
            string tab_znk = "QWERTYUIOPASDFGHJKLZXCVBNM1234567890";
            string ret = "";
            for (int i = 0; i < ozn.Length; i++)
            {
                string zn = ozn.Substring(i, 1);
                if (tab_znk.Contains(zn))
                {
                    ret += zn;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the last numberCharacters characters. Substring throws if numberCharacters is
        /// larger than the string's length.
        /// </summary>
        private static string Right(string original, int numberCharacters)
        {
            return original.Substring(original.Length - numberCharacters);
        }
        /// <summary>
        /// Counterpart of Decrypt, and both must use the same key and useHashing. With hashing, the
        /// MD5 of the key gives a 16-byte TripleDES key. Without it, the key's UTF-8 bytes must be
        /// 16 or 24 long or setting Key throws. The output is ECB with PKCS7 padding, encoded as
        /// Base64.
        /// </summary>
        static string Encrypt(string toEncrypt, bool useHashing, string key)
        {
            byte[] keyArray;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = System.Security.Cryptography.CipherMode.ECB;
            tdes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0,
            toEncryptArray.Length);
            tdes.Clear();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }
        /// <summary>
        /// Reverses Encrypt. It returns an empty string instead of throwing when the input is not
        /// Base64 or decryption fails, for example because the padding check rejects a wrong key.
        /// </summary>
        static string Decrypt(string cipherString, bool useHashing, string key)
        {
            byte[] keyArray;
            byte[] toEncryptArray;
            try
            {
                toEncryptArray = Convert.FromBase64String(cipherString);
            }
            catch
            {
                return "";
            }

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(key);


            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            try
            {
                byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0,
                    toEncryptArray.Length);
                tdes.Clear();
                return UTF8Encoding.UTF8.GetString(resultArray);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Turns CV_PARAMS rows with a non-empty klucz and kod=0 into one detached DataRow whose
        /// columns are named by klucz. par["line_adr1"] then reads the wartosc stored under that
        /// klucz, and a repeated klucz makes Columns.Add throw. Returns null when the connection
        /// cannot be opened.
        /// </summary>
        private static System.Data.DataRow get_par(string cs)
        {
            DataTable par = new DataTable();
            DataRow r_par = null;
            MySqlConnection conn = new MySqlConnection(cs);
            try
            {
                conn.Open();
            }
            catch
            {
            }
            if (conn.State == ConnectionState.Open)
            {
                MySqlDataAdapter ad = new MySqlDataAdapter("SELECT * FROM CV_PARAMS WHERE klucz<>'' AND kod=0", conn);
                ad.Fill(par);
                ad.Dispose();

                DataTable trg = new DataTable();
                for (int i = 0; i < par.Rows.Count; i++)
                {
                    string parm = par.Rows[i]["klucz"].ToString();
                    trg.Columns.Add(parm, typeof(string));
                }
                r_par = trg.NewRow();

                for (int i = 0; i < par.Rows.Count; i++)
                {
                    DataRow w = par.Rows[i];
                    string id_parm = w["klucz"].ToString();
                    string war_parm = w["wartosc"].ToString();
                    r_par[id_parm] = war_parm;
                }
                // These assignments need the table to contain sq_* keys. They copy the live
                // connection values over whatever is stored there.
                r_par["sq_name"] = name_host;
                r_par["sq_port"] = name_port;
                r_par["sq_baza"] = name_baza;
                r_par["sq_user"] = name_user;
                r_par["sq_pass"] = name_pass;
            }
            conn.Close();
            return r_par;
        }
        #endregion
        #region ftp
        // pokaz listę pliki i katalogi z folderu
            public static List<string> FTP_ShowFileList(string ftpURL, string UserName, string Password, string ftpDirectory)
        {
            // Returns each line of the server's name listing as one entry. The list is empty when
            // the request cannot be created or the response fails.
            List<string> result = new List<string>();

            System.Net.FtpWebRequest ftpRequest = null;
            System.IO.StreamReader streamReader = null;
            bool ret = true;
            try
            {
                ftpRequest =  (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory);
            }
            catch { ret = false; }
            if (ret)
            {
                ftpRequest.Credentials = new System.Net.NetworkCredential(UserName, Password);
                ftpRequest.EnableSsl = true;
                // ServicePointManager.SecurityProtocol is process-wide, and each FTP helper here
                // sets it just before its own request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                ftpRequest.Method = System.Net.WebRequestMethods.Ftp.ListDirectory;
                try
                {
                    streamReader = new System.IO.StreamReader(ftpRequest.GetResponse().GetResponseStream());
                }
                catch { ret = false; }
                if (ret)
                {
                    string line = "";
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        result.Add(line);
                    }
                    streamReader.Close();
                }
            }

            return result;
        }

            /// <summary>
            /// Downloads ftpDirectory/FileName over SSL into LocalDirectory\FileName, overwriting
            /// any local file, in 2048-byte chunks until Read returns 0. Errors are rethrown to the
            /// caller.
            /// </summary>
            public static void FTP_DownloadFile(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName, string LocalDirectory)
        {
            System.IO.Stream ftpStream = null;

            try
            {
                System.Net.FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                ftpRequest.Credentials = new NetworkCredential(UserName, Password);
                ftpRequest.EnableSsl = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpStream = ((FtpWebResponse)ftpRequest.GetResponse()).GetResponseStream();
                System.IO.FileStream localFileStream = new System.IO.FileStream(LocalDirectory + @"\" + FileName, System.IO.FileMode.Create);

                int bufferSize = 2048;
                byte[] byteBuffer = new byte[bufferSize];
                int bytesRead = ftpStream.Read(byteBuffer, 0, bufferSize);
                while (bytesRead > 0)
                {
                    localFileStream.Write(byteBuffer, 0, bytesRead);
                    bytesRead = ftpStream.Read(byteBuffer, 0, bufferSize);
                }

                ftpStream.Close();
                localFileStream.Close();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
            public static bool FTP_UploadFile(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName, string LocalFile)
        {
            bool retv = true;
            // przetwarzanie nazwy pliku
            string fn = Path.GetFileName(FileName);

            // tworzenie nowej scieki zdalnej
            if (ftpDirectory.Length == 0) ftpDirectory = "/";
            else
            if (ftpDirectory.Substring(ftpDirectory.Length - 1) != "/")
            {
                ftpDirectory += "/";
            }


            string srv = "ftp://" + ftpURL + ftpDirectory + fn;
            
            System.Net.FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(srv);
            ftpRequest.Method = System.Net.WebRequestMethods.Ftp.UploadFile;
            ftpRequest.Credentials = new System.Net.NetworkCredential(UserName, Password);
            ftpRequest.EnableSsl = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // The transfer is passive, binary so CSV bytes are sent unchanged, and opens a fresh
            // connection per request.
            ftpRequest.UsePassive = true;
            ftpRequest.UseBinary = true;
            ftpRequest.KeepAlive = false;
            

            using (System.IO.FileStream Fs = System.IO.File.OpenRead(LocalFile))
            {
                try
                {
                    // The local file is streamed into the request, and a failure here is reported
                    // by file name and URL.
                    System.IO.Stream strm = ftpRequest.GetRequestStream();
                    Fs.CopyTo(strm);
                    strm.Close();
                }
                catch
                {
                    System.Console.WriteLine("Błąd wysyłki: " + srv + Environment.NewLine + "dla: " + LocalFile);
                    retv = false;
                }
            }

            try
            {
                // GetResponse completes the upload and reports the server's reply. It runs even
                // after a stream failure, and any error sets false.
                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();
                response.Close();
            }
            catch { retv = false; }
            return retv;
        }
            /// <summary>
            /// Sends a DELETE for ftpDirectory/FileName. Creation and response errors are caught
            /// and only end the attempt, so the caller never learns whether the file existed.
            /// </summary>
            public static void FTP_DeleteFile(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName)
        {
            System.Net.FtpWebRequest reqFTP = null;
            System.Net.FtpWebResponse ftpResponse = null;

            bool ret = true;
            try
            {
                try
                {
                    reqFTP = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                }
                catch { ret = false; }
                if (ret)
                {
                    reqFTP.Credentials = new System.Net.NetworkCredential(UserName, Password);
                    reqFTP.EnableSsl = true;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    reqFTP.Method = WebRequestMethods.Ftp.DeleteFile;
                    try
                    {
                        ftpResponse = (FtpWebResponse)reqFTP.GetResponse();
                    }
                    catch { ret = false; }
                    if (ret)
                    {
                        ftpResponse.Close();
                    }
                    reqFTP = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
            /// <summary>
            /// Moves a file with an FTP RENAME whose target is ftpDirectoryProcessed/FileName. Any
            /// error is rethrown.
            /// </summary>
            public static void FTP_MoveFile(string ftpURL, string UserName, string Password, string ftpDirectory, string ftpDirectoryProcessed, string FileName)
        {
            try
            {
                System.Net.FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                ftpRequest.Credentials = new NetworkCredential(UserName, Password);
                ftpRequest.UseBinary = true;
                ftpRequest.UsePassive = true;
                ftpRequest.KeepAlive = true;
                ftpRequest.Method = WebRequestMethods.Ftp.Rename;
                ftpRequest.RenameTo = ftpDirectoryProcessed + "/" + FileName;
                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();
                response.Close();

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
            /// <summary>
            /// Checks existence by asking the server for the file's size. Any error, including a
            /// missing file, is printed and gives false, and the result is always printed.
            /// </summary>
            public static bool FTP_CheckFileExistOrNot(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName)
        {
            
            // przetwarzanie nazwy pliku
            string fn = Path.GetFileName(FileName);
            
            // tworzenie nowej scieki zdalnej
            if (ftpDirectory.Length == 0) ftpDirectory = "/";
            else
            if (ftpDirectory.Substring(ftpDirectory.Length-1) != "/")
            {
                ftpDirectory += "/";
            }

            string srv = "ftp://" + ftpURL + ftpDirectory + fn;

            bool ret = true;
            try
            {
                System.Net.FtpWebRequest request = (FtpWebRequest)WebRequest.Create(srv);
                request.Credentials = new NetworkCredential(UserName, Password);
                request.EnableSsl = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                request.UsePassive = true;
                request.UseBinary = true;
                request.KeepAlive = false;
                request.Method = System.Net.WebRequestMethods.Ftp.GetFileSize;

                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                response.Close();
                 
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("Req: " + srv + Environment.NewLine + "Błąd: " + ex.Message);
                ret = false;
            }
            
            System.Console.WriteLine("Plik: "+fn+"  "+ ret.ToString());
            return ret;
            
        }

        #endregion
        #region tms

        /// <summary>
        /// The time prefix for console lines. The date part follows the yyyy-MM-dd pattern that
        /// Main set on this thread.
        /// </summary>
        private static string tms()
        {
            return DateTime.Now.ToString() + " - ";
        }
        #endregion

    }
}
