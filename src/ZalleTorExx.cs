/*
 * Supplies the Exx-specific overrides of ZalleTorApp. Contractors, products and orders each go
 * through a check, a look-up by key in an Exx register, then an add, and return a row status with
 * an info text and the Exx id and code. Invoices go the other way: they are found in Exx by number
 * and written back to the database. DONE (2) covers both added and already present, 3 a failed
 * check or an Exx error, and 10 an invoice Exx does not hold yet. Exx is reached through FK.Exx,
 * set when FKConnector.Connect succeeded.
 */
using System;
using System.Linq;
using Exx;
using GoNetCommon.Consts;
using GoNetCommon.Entities;

namespace ZalleTor
{
    /// <summary>ZalleTor for Exx, the outside finance-accounting program.</summary>
    public class ZalleTorExx : ZalleTorApp
    {
        /// <summary>
        /// Tests write this into EKSPKONF.IDSYSTEMOUT and EKSPDETAIL.IDSYSTEMOUT to mark their
        /// configuration and rows as belonging to this program.
        /// </summary>
        public const int ID_SYSTEMOUT = 5;
        private const int DONE = (int)EKSPSTAT.DONE;

        public override string SystemOut => "Exx";
        public override int IdSystemOut => ID_SYSTEMOUT;

        public static int Main(string[] args) => new ZalleTorExx().Run(args);

        protected override FKConnector OnGetFKConnector() => new FKConnector(this);

        public override void OnLogEkspkonf() =>
            L.Info($"  \"{Ekspkonf.Nazwa}\": folder Exx \"{Ekspkonf.Sciezka}\", wersja źródła {Ekspkonf.Wersjazrodla}, konfiguracja importu \"{Konfimport.Nazwa}\" (konfimport.id={Konfimport.Id})");

        /// <summary>
        /// Takes the first record of the register whose key matches exactly; when there is none, id
        /// is -1 and kod is empty.
        /// </summary>
        private bool Istnieje(string aRejestr, string aKlucz, out int id, out string kod)
        {
            ExxRekord r = FK.Exx.Znajdz(aRejestr, aKlucz);
            id = r?.Id ?? -1;
            kod = r?.Kod ?? "";
            return r != null;
        }

        /// <summary>
        /// An existing record counts as done; the caller's exxid and exxkod already hold what
        /// Istnieje found.
        /// </summary>
        private static int JuzJest(int id, string kod, out string info)
        {
            info = $"jest już w Exx: {kod} ({id})";
            return DONE;
        }

        /// <summary>Adds a record to an Exx register; a failure inside Exx gives 3 with its message.</summary>
        private int Dodaj(string aRejestr, string aKod, string aKlucz, string aNazwa, Zamdetail[] aPozycje, out string info, out int exxid, out string exxkod)
        {
            try
            {
                // Lines go to Exx as tuples, and contractors and products pass none. ExxBaza.Dodaj
                // throws before writing anything on an empty code, key or product id, or on '|',
                // ';' or a line break in a field, and that message becomes the row's info.
                ExxRekord r = FK.Exx.Dodaj(aRejestr, aKod, aKlucz, aNazwa, aPozycje.Select(p =>
                    (p.Idtowaruout, p.Ilosc, p.Cenanetto_pln, p.Wartoscnetto_pln, p.Wartoscvat_pln, p.Wartoscbrutto_pln)).ToArray());
                exxid = r.Id;
                exxkod = r.Kod;
                info = $"dodano do Exx: {exxkod} ({exxid})";
                return DONE;
            }
            catch (Exception ex)
            {
                (info, exxid, exxkod) = (ex.Message, -1, "");
                // Any exception, from Exx or elsewhere, becomes status 3 with -1 and "" as the Exx
                // id and code.
                return 3;
            }
        }

        public override bool SprawdzKontrahenta(Kontrahent k, out string err)
        {
            // Checks run in order and the first failure wins; a null contractor is reported as
            // having no short name.
            err = string.IsNullOrWhiteSpace(k?.Skrotnazwy) ? "kontrahent nie ma skrótu nazwy"
                : string.IsNullOrWhiteSpace(k.Prostynip) ? $"kontrahent '{k.Skrotnazwy}' nie ma numeru NIP" : "";
            return err == "";
        }

        /// <summary>
        /// Contractors are keyed by their NIP.
        /// </summary>
        public override bool IstniejeKontrahent(Kontrahent k, out int id, out string kod) => Istnieje(ExxBaza.KONTRAHENCI, k.Prostynip, out id, out kod);

        public override int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod)
        {
            // Null when no row has this id, which the check then rejects.
            Kontrahent k = DB.GetDbEntity<Kontrahent>(id);
            (exxid, exxkod) = (-1, "");
            if (!SprawdzKontrahenta(k, out ekspdetailstatusinfo))
                return 3;
            if (IstniejeKontrahent(k, out exxid, out exxkod))
                return JuzJest(exxid, exxkod, out ekspdetailstatusinfo);
            // The short name becomes the Exx code, the NIP the key and the full name the name.
            return Dodaj(ExxBaza.KONTRAHENCI, k.Skrotnazwy, k.Prostynip, k.Nazwa, [], out ekspdetailstatusinfo, out exxid, out exxkod);
        }

        public override bool SprawdzTowar(Towar t, out string err)
        {
            err = string.IsNullOrWhiteSpace(t?.Skrotnazwy) ? "towar nie ma symbolu"
                : string.IsNullOrWhiteSpace(t.Nazwa) ? $"towar '{t.Skrotnazwy}' nie ma nazwy" : "";
            return err == "";
        }

        public override bool IstniejeTowar(Towar t, out int id, out string kod) => Istnieje(ExxBaza.TOWARY, t.Skrotnazwy, out id, out kod);

        public override int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod)
        {
            Towar t = DB.GetDbEntity<Towar>(id);
            (exxid, exxkod) = (-1, "");
            if (!SprawdzTowar(t, out ekspdetailstatusinfo))
                return 3;
            if (IstniejeTowar(t, out exxid, out exxkod))
                return JuzJest(exxid, exxkod, out ekspdetailstatusinfo);
            // Products use their short name both as Exx code and as key.
            return Dodaj(ExxBaza.TOWARY, t.Skrotnazwy, t.Skrotnazwy, t.Nazwa, [], out ekspdetailstatusinfo, out exxid, out exxkod);
        }

        public override bool SprawdzZamowienie(Zamhead z, out string err)
        {
            // Short names of lines with no Exx product id; e.g. two such lines give "A, B".
            string bezExx = string.Join(", ", (z?.Pozycje ?? []).Where(p => string.IsNullOrEmpty(p.Idtowaruout)).Select(p => p.Towar_skrotnazwy));
            // A null order also covers a missing header row, since EksportujZamowienie passes on
            // whatever FirstOrDefault gave.
            err = z == null ? "brak zamówienia lub jego kontrahenta"
                : string.IsNullOrWhiteSpace(z.Kontrahent_prostynip) ? $"kontrahent '{z.Kontrahent_skrotnazwy}' nie ma numeru NIP"
                : z.Pozycje.Length == 0 ? "zamówienie nie ma pozycji"
                : bezExx != "" ? $"towary niepowiązane z Exx: {bezExx}" : "";
            return err == "";
        }

        public override bool IstniejeZamowienie(Zamhead z, out int id, out string kod) => Istnieje(ExxBaza.DOKUMENTY, z.Numerstr, out id, out kod);

        public override int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod)
        {
            Zamhead z = DB.GetEntities<Zamhead>(ZalleTorDb.SQL.Zamhead, DB.P("ID", id)).FirstOrDefault();
            // Lines are read only for a found header, with Idsystemout and Wersjazrodla of
            // ZalleTorDb.SQL.ekspkonf as parameters.
            if (z != null)
                z.Pozycje = DB.GetEntities<Zamdetail>(ZalleTorDb.SQL.Zamdetail, DB.P("ID", id),
                    DB.P("IDSYSTEMOUT", ZalleTorDb.SQL.ekspkonf.Idsystemout), DB.P("WERSJAZRODLA", ZalleTorDb.SQL.ekspkonf.Wersjazrodla));
            (exxid, exxkod) = (-1, "");
            if (!SprawdzZamowienie(z, out ekspdetailstatusinfo))
                return 3;
            if (IstniejeZamowienie(z, out exxid, out exxkod))
                return JuzJest(exxid, exxkod, out ekspdetailstatusinfo);
            // The contractor must already be in Exx; its Exx code is stored as the document's
            // name.
            if (!Istnieje(ExxBaza.KONTRAHENCI, z.Kontrahent_prostynip, out _, out string kontrahent))
            {
                ekspdetailstatusinfo = $"kontrahenta '{z.Kontrahent_skrotnazwy}' (NIP {z.Kontrahent_prostynip}) nie ma w Exx";
                return 3;
            }
            // A null code lets Exx number the document itself as ZO/{id}/{year}, and the order
            // number is the key.
            return Dodaj(ExxBaza.DOKUMENTY, null, z.Numerstr, kontrahent, z.Pozycje, out ekspdetailstatusinfo, out exxid, out exxkod);
        }

        public override bool SprawdzFakture(Fakhead f, out string err)
        {
            err = string.IsNullOrWhiteSpace(f?.Numerstr) ? "faktura nie ma numeru" : "";
            return err == "";
        }

        /// <summary>Whether Exx holds an invoice carrying this number; its Exx number goes to f.Numerexx.</summary>
        public override bool IstniejeFaktura(Fakhead f, out int id)
        {
            // Numerexx becomes "" when Exx has no such invoice.
            bool jest = Istnieje(ExxBaza.FAKTURY, f.Numerstr, out id, out string kod);
            f.Numerexx = kod;
            return jest;
        }

        public override int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo)
        {
            Fakhead f = DB.GetDbEntity<Fakhead>(id);
            if (!SprawdzFakture(f, out ekspdetailstatusinfo))
                return 3;
            if (!IstniejeFaktura(f, out int exxid))
            {
                ekspdetailstatusinfo = $"faktury '{f.Numerstr}' nie ma jeszcze w Exx";
                // 10 keeps an invoice that is not in Exx yet apart from the failures that give 3.
                return 10;
            }
            // Stores the Exx id and number on the invoice row without a caller transaction.
            DB.AktualizujFakture(null, id, exxid, f.Numerexx);
            ekspdetailstatusinfo = $"pobrano fakturę z Exx: {f.Numerexx} ({exxid})";
            return DONE;
        }
    }
}
