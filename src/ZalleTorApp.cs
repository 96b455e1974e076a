using GoNetCommon;
using GoNetCommon.Consts;
using GoNetCommon.Entities;
using GoNetCommon.Utils;
using GoNetConsole;
using System;
using System.Data;

namespace ZalleTor
{
    public abstract class ZalleTorApp : GoNetConsoleApp
    {
        /// <summary>
        /// Stays -1 until OnCheckArgs parses the command-line switch; GetKonf, OnExecute's lock and
        /// its header query all key on it.
        /// </summary>
        public int idEkspkonf = -1;
        public FKConnector FK;

        /// <summary>
        /// The cast holds because OnCreateDb below always builds a ZalleTorDb.
        /// </summary>
        public ZalleTorDb DB { get { return (ZalleTorDb)GDB; } }

        public Ekspkonf Ekspkonf { get; set; }
        public Konfimport Konfimport { get; set; }

        /// <summary>
        /// GetKonf compares IdSystemOut with the configuration's Idsystemout and prints SystemOut
        /// in the mismatch error.
        /// </summary>
        public abstract string SystemOut { get; }
        public abstract int IdSystemOut { get; }

        public override GoNetDb OnCreateDb()
        {
            return new ZalleTorDb();
        }

        public override bool OnStart()
        {
            if (!base.OnStart())
                return false;

            // GetKonf must run first, since the queue count below reads Ekspkonf.Id.
            if (!GetKonf())
                return false;

            // An empty queue ends the run here, but test mode carries on so OnTest can use the
            // connector.
            if (DB.IloscZlecen(Ekspkonf.Id) <= 0 && !TestMode)
            {
                L?.Info("Brak zleceń do eksportu");
                return false;
            }

            // Subclasses supply the connector; a null result stops start-up instead of failing
            // later in OnExecute.
            FK = OnGetFKConnector();

            if (FK == null)
            {
                L?.Error("Brak implementacji interfejsu IFKConnector!");
                return false;
            }

            if (!FK.Connect())
                return false;

            // OnAfterConnect is reached only after Connect returned true.
            FK.OnAfterConnect();
            return true;
        }

        protected abstract FKConnector OnGetFKConnector();

        public override void OnExecute()
        {
            // If the lock on this configuration id is not obtained, the run does nothing; once it
            // is, the finally block releases it on every exit path.
            if (!BeginLock(2000, idEkspkonf))
                return;
            try
            {

                // Fetches all headers for this configuration; the null and empty cases are both
                // treated as nothing to export.
                Eksphead[] ekspheads = DB.GetDbEntities<Eksphead>(("IDEKSPKONF", idEkspkonf));

                if (ekspheads == null || ekspheads.Length == 0)
                {
                    L?.Info("Brak zleceń do eksportu");
                    return;
                }

                int licznik = ekspheads.Length;

                L?.Info($"Ilość zleceń do eksportu: {licznik}");
                L?.Info("");

                int i = 0;

                foreach (Eksphead ekspnowe in ekspheads)
                {
                    i++;

                    L?.Info($" [{i}/{licznik}] zlecenie z {ekspnowe.Data.ToString("yyyy.MM.dd HH:mm:ss")} od {ekspnowe.Operator} ({GoNetCommon.Utils.String.Odmien(ekspnowe.Eksphead_cnt, "pozycja", "pozycje", "pozycji", true)}) ...");

                    int ideksphead = ekspnowe.Id;

                    // sprawdzam czy nie ma bzdur w danych i nie należą mi się kołki w oczy...
                    if (ekspnowe.Eksphead_cnt != ekspnowe.Ekspdetail_cnt || ekspnowe.Ekspdetail_cnt == 0)
                    {
                        // A header whose own row count differs from its detail count, or has no
                        // detail rows, gets status 4; for example counts 3 and 2 fail here.
                        string msg = "niezgodna ilość pozycji (lub brak pozycji o statusie 'do eksportu')";
                        L?.Error("  - " + msg);
                        L?.Info($"Wyeksportowano 0/{ekspnowe.Eksphead_cnt}");
                        L?.Info("");
                        // The status change and the optional notice to the requesting operator
                        // commit together or roll back together; a failure is only written through
                        // L and the loop moves on.
                        using (IDbTransaction tran = DB.StartTransaction(false))
                        {
                            try
                            {
                                DB.UaktualnijEkspHeadStatus(tran, ideksphead, 4, msg);
                                if (Ekspkonf.Opcje.GetBit(EW.EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ))
                                    DB.DodajWiadomosc(tran, 1, -1, ekspnowe.Idoperatora, $"Problem przy eksporcie zleconym {ekspnowe.Data}" +
                                    " (eksport pominięty)", $"Niezgodna ilość (lub brak) pozycji do eksportu ({ekspnowe.Eksphead_cnt}, {ekspnowe.Ekspdetail_cnt})");
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                L?.Error(ex.Message);
                                tran.Rollback();
                            }
                        }
                        continue;
                    }
                    else if (ekspnowe.Wazny == 0)
                    {
                        // Headers whose Wazny is 0 are closed with status 6 in the same
                        // transactional way, without touching their detail rows.
                        string msg = "zlecenie eksportu przeterminowane";
                        L?.Error("  - " + msg);
                        L?.Info($"Wyeksportowano 0/{ekspnowe.Eksphead_cnt}");
                        L?.Info("");
                        using (IDbTransaction tran = DB.StartTransaction(false))
                        {
                            try
                            {
                                DB.UaktualnijEkspHeadStatus(tran, ideksphead, 6, msg);
                                if (Ekspkonf.Opcje.GetBit(EW.EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ))
                                    DB.DodajWiadomosc(tran, 1, -1, ekspnowe.Idoperatora, $"Problem przy eksporcie zleconym {ekspnowe.Data}" +
                                    " (eksport anulowany)", "Przekroczony czas ważności danych do eksportu. Eksport anulowany.");
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                L?.Error(ex.Message);
                                tran.Rollback();
                            }
                        }
                        continue;
                    }

                    // Marks the header as in progress outside any transaction before its rows are
                    // processed.
                    DB.UaktualnijEkspHeadStatus(null, ideksphead, (int)EKSPSTAT.PROCEEDED);

                    string statusinfo;
                    string log;

                    int status = PrzetworzEksphead(ideksphead, out statusinfo, out log);

                    L?.Info($" {statusinfo}");
                    L?.Info("");

                    // Writes the aggregated status, the summary text and the per-row log built by
                    // PrzetworzEksphead.
                    DB.UaktualnijEkspHeadStatus(null, ideksphead, status, statusinfo, log);
                }
                return;
            }
            finally
            {
                EndLock();
            }
        }

        private int PrzetworzEksphead(int ideksphead, out string statusinfo, out string log)
        {
            // The header status starts as DONE and is only raised by failing rows below, never
            // reset.
            int status = (int)EKSPSTAT.DONE;
            statusinfo = "";
            log = "";

            // Only detail rows matching this header, the configuration's target system and its
            // source version are processed.
            Ekspdetail[] ekspdetails = DB.GetDbEntities<Ekspdetail>(("IDEKSPHEAD", ideksphead), ("IDSYSTEMOUT", Ekspkonf.Idsystemout), ("WERSJAZRODLA", Ekspkonf.Wersjazrodla));

            int wyeksportowano = 0;

            foreach (Ekspdetail ekspdetail in ekspdetails)
            {
                int status2 = 0;
                string statusinfo2 = "";
                int idblokada = -1;

                // These checks are independent ifs, so when several match the last one wins; a
                // deleted row that is also already linked ends with status 3 and the link message.
                if (string.IsNullOrWhiteSpace(ekspdetail.Rekord_kod))
                {
                    status2 = 3;
                    statusinfo2 = $"brak danych lub nieprawidłowa tabela ({ekspdetail.Idtabeli}, {ekspdetail.Idrekordu})";
                }
                if (ekspdetail.Rekord_usuniety == 1)
                {
                    status2 = 8;
                    statusinfo2 = $"rekord '{ekspdetail.Rekord_kod}' został usunięty, eksport anulowany";
                }
                if (ekspdetail.Rekord_iloscpozycji2 == 0)
                {
                    status2 = 5;
                    statusinfo2 = $"rekord '{ekspdetail.Rekord_kod}' gonet://{ekspdetail.Idtabeli}/{ekspdetail.Idrekordu} nie ma pozycji do eksportu, eksport anulowany";
                }
                if (ekspdetail.Rekord_status > 1)
                {
                    status2 = 5;
                    statusinfo2 = $"rekord '{ekspdetail.Rekord_kod}' gonet://{ekspdetail.Idtabeli}/{ekspdetail.Idrekordu} ma nieprawidłowy status (Anulowany lub Wstrzymany), eksport anulowany";
                }
                if (!StringList.ValueNL(Ekspkonf.Dodatkowe, "ZAMHEAD_IGNORUJ_STAN_GONET", "").Equals("1") && ekspdetail.Rekord_stan > 0)
                {
                    status2 = 5;
                    statusinfo2 = $"rekord '{ekspdetail.Rekord_kod}' gonet://{ekspdetail.Idtabeli}/{ekspdetail.Idrekordu} ma stan inny niż 'Przyjęte', eksport anulowany";
                }
                if (!string.IsNullOrEmpty(ekspdetail.Rekord_exxid) && !string.IsNullOrEmpty(ekspdetail.Rekord_exxkod))
                {
                    status2 = 3;
                    statusinfo2 = $"rekord '{ekspdetail.Rekord_kod}' gonet://{ekspdetail.Idtabeli}/{ekspdetail.Idrekordu} jest już powiązany z rekordem w tym systemie zewnętrznym ({ekspdetail.Rekord_exxkod}, {ekspdetail.Rekord_exxid})";
                }

                // A record lock is taken only when no check failed and the row asks for one;
                // refusal gives status 6 and the lock holder's description.
                if (status2 == 0 && ekspdetail.Rekord_blokada == 1)
                {
                    string blokadaopis;

                    if (!DB.ZalozBlokade(ekspdetail.Idtabeli, ekspdetail.Idrekordu, -1, out blokadaopis, out idblokada))
                    {
                        status2 = 6;
                        statusinfo2 = $"rekord '{ekspdetail.Rekord_kod}' gonet://{ekspdetail.Idtabeli}/{ekspdetail.Idrekordu} jest w trakcie edycji ({blokadaopis}), eksport anulowany";
                    }
                }

                // exxid and exxkod are filled only by the export methods for tables 25, 42 and 52;
                // the invoice branch leaves them at -1 and empty.
                int exxid = -1;
                string exxkod = "";

                // Rows that passed all checks are marked in progress, exported, and then always
                // unlocked and given their final status in the finally block.
                if (status2 == 0)
                {
                    DB.UaktualnijEkspDetailStatus(null, ekspdetail.Id, (int)EKSPSTAT.PROCEEDED);

                    try
                    {
                        L?.Info($"  - eksport {ekspdetail.Rekord_kod} gonet://{ekspdetail.Idtabeli}/{ekspdetail.Idrekordu} ...");

                        // Table ids 25, 42, 52 and 4 are routed to the abstract methods; any other
                        // id gets status 3 without calling a subclass.
                        switch (ekspdetail.Idtabeli)
                        {
                            case 25:
                                status2 = EksportujKontrahenta(ekspdetail.Idrekordu, ekspdetail.Rekord_kod, out statusinfo2, out exxid, out exxkod);
                                break;
                            case 42:
                                status2 = EksportujTowar(ekspdetail.Idrekordu, ekspdetail.Rekord_kod, out statusinfo2, out exxid, out exxkod);
                                break;
                            case 52:
                                status2 = EksportujZamowienie(ekspdetail.Idrekordu, ekspdetail.Rekord_kod, out statusinfo2, out exxid, out exxkod);
                                break;
                            case 4:
                                status2 = PobierzFakture(ekspdetail.Idrekordu, ekspdetail.Rekord_kod, out statusinfo2);
                                break;
                            default:
                                statusinfo2 = $"Lokalizacja ({ekspdetail.Idtabeli}) nie jest obsługiwana!";
                                status2 = 3;
                                break;
                        }

                        switch (status2)
                        {
                            case (int)EKSPSTAT.DONE:
                                // After a successful export, a link to the external record is
                                // stored only if the row asks for it, the external id and code are
                                // both set, and DB.BazaGlowna is true.
                                if (ekspdetail.Rekord_impeksp == 1 && exxid > 0 && !string.IsNullOrEmpty(exxkod) && DB.BazaGlowna)
                                    DB.DodajPowiazanieIMPEKSP(null, ekspdetail.Idtabeli, ekspdetail.Idrekordu, Ekspkonf.Idsystemout, exxid.ToString(), exxkod, Ekspkonf.Wersjazrodla, 0);

                                // For table 52 the source record is also updated with the returned
                                // external id and code.
                                if (ekspdetail.Idtabeli == 52 && exxid > 0 && !string.IsNullOrEmpty(exxkod))
                                    DB.AktualizujZamowienie(null, ekspdetail.Idrekordu, exxid, exxkod);

                                wyeksportowano++;
                                break;
                            case 3:
                                break;
                            case 10:
                                break;
                            default:
                                // Any code other than DONE, 3 or 10 forces the header to status 4,
                                // yet the detail row still stores the code exactly as returned.
                                status = 4;
                                L?.Error($"Nieprawidłowy ({status2}) rezultat metody OnEksport!");
                                break;
                        }
                    }
                    finally
                    {
                        // idblokada is still -1 here when no lock was taken.
                        DB.UsunBlokade(idblokada);
                        DB.UaktualnijEkspDetailStatus(null, ekspdetail.Id, status2, statusinfo2, exxkod);
                    }
                }
                else
                {
                    // Rows rejected by the checks are stored with their code and message only,
                    // without an external code.
                    DB.UaktualnijEkspDetailStatus(null, ekspdetail.Id, status2, statusinfo2);
                }

                // Folds the row code into the header: 3 and 4 make the header 4, while 5 to 10
                // raise it to 3 unless it is already 3 or higher, so a 4 from an earlier row is
                // kept.
                switch (status2)
                {
                    case (int)EKSPSTAT.DONE:
                        if (!string.IsNullOrWhiteSpace(statusinfo2))
                            L?.Info($"  - {statusinfo2}");
                        break;
                    case 3:
                    case 4:
                        status = 4;
                        L?.Error($"  - {statusinfo2}");
                        break;
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                        L?.Warning($"  - {statusinfo2}");
                        if (status < 3)
                            status = 3;
                        break;
                }

                // Every row adds one line, even an empty one when a successful export returned no
                // message.
                log += statusinfo2 + "\r\n";
            }

            // For example 2 successful rows out of 3 fetched gives "Wyeksportowano 2/3".
            statusinfo = $"Wyeksportowano {wyeksportowano}/{ekspdetails.Length}";

            return status;
        }

        /// <summary>
        /// Metoda wykonywana przy zakończeniu pracy aplikacji
        /// </summary>
        public override void OnStop()
        {
            L?.Info("");
            // The connector is disconnected before the base shutdown, and the call is skipped when
            // start-up never created it.
            FK?.Disconnect();

            base.OnStop();
        }

        /// <summary>
        /// Metoda obsługuje argumenty uruchomienia programu
        /// </summary>
        public override bool OnCheckArgs()
        {
            bool ret = base.OnCheckArgs();

            // A missing or non-numeric switch becomes 0 through ToIntDef, which the check below
            // rejects.
            idEkspkonf = Env.WartoscPrzelacznika(CmdLineArgs.EKSPKONF_ID, "").ToIntDef(0);

            if (idEkspkonf <= 0)
            {
                L.Error($"Nie określono konfiguracji eksportu ({CmdLineArgs.EKSPKONF_ID})!");
                L.Error($"Przykładowe parametry: -{CmdLineArgs.DBHOST}=127.0.0.1 -{CmdLineArgs.NOCLOSE} -{CmdLineArgs.LOGLEVEL}=0 -{CmdLineArgs.DBPATH}=alias -{CmdLineArgs.EKSPKONF_ID}=51 -{CmdLineArgs.ZWZADANIA_ID}=-23");
                return false;
            }

            // On a valid id the base class's own verdict is returned, so its argument errors still
            // stop the run.
            return ret;
        }

        private bool GetKonf()
        {
            // Loads the configuration by the command-line id; every later step of the run reads it
            // through the Ekspkonf property.
            Ekspkonf = DB.GetDbEntity<Ekspkonf>(idEkspkonf);

            if (Ekspkonf == null)
            {
                L.Error($"Nie udało się pobrać konfiguracji eksportu o ID = {idEkspkonf}!");
                return false;
            }

            L.Info($"Pobrano konfigurację eksportu \"{Ekspkonf.Nazwa}\" (ekspkonf.id={idEkspkonf})");

            // A configuration meant for another external system is refused, so one subclass never
            // exports another system's queue.
            if (Ekspkonf.Idsystemout != IdSystemOut)
            {
                L.Error($"Konfiguracja eksportu o podanym ID = {Ekspkonf.Id} nie dotyczy programu {SystemOut}");
                return false;

            }

            // Stores the configuration in static state on ZalleTorDb.SQL, shared with any code
            // that reads it there.
            ZalleTorDb.SQL.ekspkonf = Ekspkonf;

            // A blank path skips the check; only a non-blank path that is not an existing
            // directory fails.
            if (!string.IsNullOrWhiteSpace(Ekspkonf.Sciezka) && !System.IO.Directory.Exists(Ekspkonf.Sciezka))
            {
                L.Error("Nieprawidłowa ścieżka do katalogu instalacyjnego (" + Ekspkonf.Sciezka + ")!");
                return false;
            }

            // The import configuration id comes from the IDKONFIMPORT entry of Dodatkowe; a
            // missing or non-positive value fails start-up.
            int idkonfimport = StringList.ValueNL(Ekspkonf.Dodatkowe, "IDKONFIMPORT", "").ToIntDef(0);

            if (idkonfimport <= 0)
            {
                L.Error($"Konfiguracja eksportu o podanym ID = {Ekspkonf.Id} nie zawiera prawidłowej konfiguracji importu!");
                return false;
            }

            Konfimport = DB.GetDbEntity<Konfimport>(idkonfimport);

            if (Konfimport == null)
            {
                L.Error($"Nie znaleziono konfiguracji importu o podanym ID = {idkonfimport}!");
                return false;
            }

            // The subclass logs its configuration details only after both configurations loaded.
            OnLogEkspkonf();

            return true;

        }

        public override void OnTest()
        {
            // Delegates to the connector when one exists; OnStart lets test mode reach this point
            // with an empty queue.
            FK?.OnTest();
        }

        //*******************************************************************
        //******                  METODY ABSTRAKCYJNE                  ******
        //*******************************************************************

        public abstract bool SprawdzKontrahenta(Kontrahent k, out string err);
        /// <summary>
        /// Each entity has a check, existence and export triple; only the Eksportuj* methods and
        /// PobierzFakture are called here, and their return codes and out values are read by
        /// PrzetworzEksphead.
        /// </summary>
        public abstract bool IstniejeKontrahent(Kontrahent k, out int id, out string kod);
        public abstract int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod);


        public abstract bool SprawdzTowar(Towar t, out string err);
        public abstract bool IstniejeTowar(Towar t, out int id, out string kod);
        public abstract int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod);


        public abstract bool SprawdzZamowienie(Zamhead z, out string err);
        public abstract bool IstniejeZamowienie(Zamhead z, out int id, out string kod);
        public abstract int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod);

        public abstract bool SprawdzFakture(Fakhead f, out string err);
        public abstract bool IstniejeFaktura(Fakhead f, out int id);
        public abstract int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo);

        /// <summary>
        /// Called at the end of a successful GetKonf, once Ekspkonf and Konfimport are both set.
        /// </summary>
        public abstract void OnLogEkspkonf();

    }
}
