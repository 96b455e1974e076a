/*
 * Database access for an export process, built on the GoNetDb base through its GetScalar,
 * ExecuteNonQuery, P and EVENT helpers. The nested SQL class holds the Firebird statement texts,
 * and the instance methods bind parameters and run them. Pending export jobs are counted from
 * EKSPHEAD, and order header and lines can be read with the ZAMHEAD and ZAMDETAIL queries. The
 * write methods store an outside id and number on orders and invoices, add IMPEKSP link rows, and
 * update export header and line statuses. Every write runs inside the transaction the caller
 * passes, and the order and export header updates also raise an EVENT on it.
 */
using System;
using System.Data;
using GoNetCommon;
using GoNetCommon.Entities;

namespace ZalleTor;

public class ZalleTorDb : GoNetDb
{
    /// <summary>
    /// Statement texts are public, and some repeat the inline SQL used by the methods below, so
    /// editing one copy does not change the other.
    /// </summary>
    public static class SQL
    {
        /// <summary>
        /// Counts only jobs still at STATUS 0 for one export configuration.
        /// </summary>
        public static string IloscZlecen => "SELECT COUNT(*) FROM EKSPHEAD WHERE IDEKSPKONF = @IDEKSPKONF AND STATUS = 0";
        public static Ekspkonf ekspkonf { get; set; }

        /// <summary>
        /// DATASTART is stamped once, when the new status is above 0 and the column still holds
        /// 30.12.1899, so later status changes keep the first start time. DATAKONIEC is rewritten
        /// on every call with status 2 or more, so repeating such a call moves the end time.
        /// </summary>
        public static string EkspheadU => @"
UPDATE EKSPHEAD SET 
  STATUS = @STATUS,
  STATUSINFO = @STATUSINFO,
  LOG = @LOG,
  DATASTART = CASE WHEN @STATUS > 0 AND DATASTART = '30.12.1899' THEN CURRENT_TIMESTAMP ELSE DATASTART END,
  DATAKONIEC = CASE WHEN @STATUS > 1  THEN CURRENT_TIMESTAMP ELSE DATAKONIEC END
WHERE ID = @ID
";
        /// <summary>
        /// Same statement as the inline text in UaktualnijEkspDetailStatus.
        /// </summary>
        public const string EkspdetailU = @"
UPDATE EKSPDETAIL SET 
  STATUS = @STATUS,
  STATUSINFO = @STATUSINFO,
  NUMERDOK = @NUMERDOK
WHERE ID = @ID
";

        /// <summary>
        /// Returns one order header by ID. The inner join to KONTRAHENT means an order with no
        /// matching contractor returns no row, while the other lookups are left joins that give
        /// NULL. Status, state, transport and payment codes become text through CASE, and an
        /// unlisted code gives NULL. RABATPROC yields 0 when NETTO is 0 instead of dividing by
        /// zero. NUMERETAPU is NULL when the order has no stage, because || with NULL yields NULL.
        /// </summary>
        public const string Zamhead = @"
SELECT 
  ZH.ID,
  ZH.IDTYPU,
  ZH.EXXID,
  ZH.NUMER, 
  ZH.NUMERSTR, 
  ZH.NUMEREXX, 
  ZH.NUMEROBCY, 
  ZH.STATUS, 
  CASE ZH.STATUS 
    WHEN 0 THEN 'OFERTA'
    WHEN 1 THEN 'ZAAKCEPTOWANE'
    WHEN 2 THEN 'ANULOWANE'
    WHEN 3 THEN 'WSTRZYMANE'
  END STATUSSTR,
  ZH.STAN, 
  CASE ZH.STAN 
    WHEN 0 THEN 'PRZYJĘTE'
    WHEN 1 THEN 'REALIZOWANE'
    WHEN 2 THEN 'DO ODBIORU'
    WHEN 3 THEN 'DO WYJAŚNIENIA'
    WHEN 4 THEN 'ZAMKNIĘTE'
  END STANSTR,
  ZH.UWAGI, 
  ZH.OPIS, 
  ZH.PRIORYTET, 
  ZH.IDMAGAZYNU, 
  S2.NAZWA MAGAZYN,
  S2.INFOSTRING MAGAZYN_KOD,
  ZH.IDKATEGORII, 
  S3.NAZWA KATEGORIA,
  ZH.DATAWPISU, 
  ZH.DATAPRZYJECIA, 
  ZH.DATAWAZNOSCI, 
  ZH.TERMINREALIZACJI, 
  ZH.DATAAKCEPTACJI, 
  ZH.DATAREALIZACJI, 
  ZH.DATAANULACJI, 
  ZH.IDKONTRAHENTA, 
  KO.KONTAKT, 
  ZH.IDODBIORCYFPP, 
  ZH.IDOPERATORA,
  OZ.IMIE || ' ' || OZ.NAZWISKO OPERATOR,
  ZH.IDETAPU,
-- Spedycja
  ZH.IDTRANSPORTU, 
  CASE ZH.IDTRANSPORTU  
    WHEN 0 THEN 'Odbiór własny'
    WHEN 1 THEN 'Nasz transport'
    WHEN 2 THEN 'Kurier - dostawcy'
    WHEN 3 THEN 'Inny'
    WHEN 4 THEN 'Kurier - odbiorcy'
  END TRANSPORT,
  ZH.SPEDYCJAADRES, 
  ZH.SPEDYCJAKODPOCZTOWY, 
  ZH.IDSPEDYCJAMIASTO, 
  S1.NAZWA MIASTO,
  ZH.SPEDYCJAUWAGI, 
  ZH.IDSPEDYCJAPANSTWO, 
  ZH.IDSPEDYCJAWOJEWODZTWO, 
-- Płatności  
  ZH.ZALICZKA, 
  ZH.IDFORMYPLATNOSCI, 
  CASE ZH.IDFORMYPLATNOSCI
    WHEN 0 THEN ''
    WHEN 1 THEN 'GOTÓWKA'
    WHEN 2 THEN 'CZEK'
    WHEN 3 THEN 'PRZELEW'
    WHEN 4 THEN 'KREDYT'
    WHEN 5 THEN 'INNE'
    WHEN 6 THEN 'KARTA'
    WHEN 7 THEN 'KOMPENSATA'
    WHEN 8 THEN 'PRZEDPŁATA'
  END FORMAPLATNOSCI,
  ZH.TERMINPLATNOSCI, 
  -- WALUTA SYSTEMOWA PLN
  ZH.CENARODZAJ CENARODZAJ,
  ZH.ZALICZKA ZALICZKA_PLN,
  ZH.NETTO NETTOPRZEDRABATEM_PLN, 
  ZH.VAT VAT_PLN, 
  ZH.RABAT RABAT_PLN,
  CASE WHEN ZH.NETTO = 0 THEN 0 ELSE ZH.RABAT / ZH.NETTO END RABATPROC,
  ZH.NETTO + ZH.RABAT NETTO_PLN,
  ZH.NETTO + ZH.VAT + ZH.RABAT BRUTTO_PLN,
  ZH.ZAKUPNETTO ZAKUP_PLN,
  -- WALUTA DOKUMENTU
  WD.SYMBOL WALUTA_SYMBOL,
  WD.KOD WALUTA_KOD,
  ZH.KURSDATA KURS_DATA, 
  ZH.KURSL KURS_LICZNIK, 
  ZH.KURSM KURS_MIANOWNIK, 
  ZH.NETTOWAL NETTOBEZRABATU_WAL, 
  ZH.VATWAL VAT_WAL, 
  ZH.RABATWAL RABAT_WAL,
  ZH.NETTOWAL + ZH.RABATWAL NETTO_WAL,
  ZH.NETTOWAL + ZH.VATWAL + ZH.RABATWAL BRUTTO_WAL,
  KH.SKROTNAZWY KONTRAHENT_SKROTNAZWY,
  KH.PROSTYNIP KONTRAHENT_PROSTYNIP,
  KH.NIP KONTRAHENT_NIP,
  ZH.IDODBIORCYFPP,
  KHO.SKROTNAZWY ODBIORCA_SKROTNAZWY,
  KHO.PROSTYNIP ODBIORCA_PROSTYNIP,
  KHO.NIP ODBIORCA_NIP,
  I.NUMERSTR NUMERPROJEKTU,
  I.NUMERSTR || '/' || IE.LP NUMERETAPU
FROM ZAMHEAD ZH
JOIN KONTRAHENT KH ON KH.ID = ZH.IDKONTRAHENTA
LEFT JOIN KONTRAHENT KHO ON KHO.ID = ZH.IDODBIORCYFPP
LEFT JOIN OPERATOR OZ ON OZ.ID = ZH.IDOPERATORA
LEFT JOIN KONTAKTY KO ON KO.ID = ZH.IDODBIORCY
LEFT JOIN SLOWNIK S1 ON S1.ID = ZH.IDSPEDYCJAMIASTO
LEFT JOIN SLOWNIK S2 ON S2.ID = ZH.IDMAGAZYNU
LEFT JOIN SLOWNIK S3 ON S3.ID = ZH.IDKATEGORII
LEFT JOIN WALUTY WD ON WD.ID=ZH.IDWALUTY
LEFT JOIN INWESTYCJAETAP IE ON IE.ID = ZH.IDETAPU
LEFT JOIN INWESTYCJA I ON I.ID = IE.IDINWESTYCJA
WHERE ZH.ID = @ID
";
        /// <summary>
        /// STAN is replaced only while it is 0 or below, and DATAAKCEPTACJI keeps any date later
        /// than 31.12.1899, so a repeated call keeps the first acceptance date.
        /// </summary>
        public const string ZamHeadU = @"
UPDATE ZAMHEAD SET 
  EXXID = @EXXID, 
  NUMEREXX = @NUMEREXX,
  STATUS = @STATUS,
  STAN = CASE WHEN STAN > 0 THEN STAN ELSE @STAN END,
  DATAAKCEPTACJI = CASE WHEN DATAAKCEPTACJI > CAST('31.12.1899' AS TIMESTAMP) THEN DATAAKCEPTACJI ELSE @DATAAKCEPTACJI END
WHERE ID = @ID
";
        /// <summary>
        /// Lines of one order, skipping deleted, cancelled and archived lines and variant lines
        /// (only IDWARIANTU null or at most 0 pass), ordered by LP then ID. IDTOWARUOUT is the
        /// IMPEKSP mapping with the lowest IDIMPEKSP for the item, system and source version, or ''
        /// if none. RABATPROC is a signed fraction: -0.10 shows as 10, a net price of 100 gives
        /// CENANETTO_PLN 90.00, and with INFOINTEGER 23 CENABRUTTO_PLN is 110.70. Each step is
        /// rounded to 2 places before the next, and the 100.00 divisor avoids integer division.
        /// </summary>
        public const string Zamdetail = @"
SELECT 
  ZD.ID,
  ZD.LP, 
  ZD.IDTOWARU,
  COALESCE((SELECT FIRST 1 IE.IDOUT FROM IMPEKSP IE WHERE IE.IDLICZ = ZD.IDTOWARU AND IE.IDTABELI = 42 AND IE.IDSYSTEMOUT = @IDSYSTEMOUT AND IE.WERSJAZRODLA = @WERSJAZRODLA ORDER BY IE.IDIMPEKSP), '') IDTOWARUOUT,
  TW.SKROTNAZWY TOWAR_SKROTNAZWY,
  TW.NAZWA TOWAR_NAZWA,
  ZD.NAZWA,
  ZD.ILOSC, 
  ZD.MODYFIKATOR,
  ZD.IDJEDNOSTKI,
  COALESCE(S2.NAZWA, '') JEDNOSTKA,
  ZD.ZAKUPNETTO,
  -- waluta systemowa (PLN)
  ZD.CENANETTO CENABEZRABATU_PLN,
  FN_ROUND(ZD.CENANETTO * ((100+S1.INFOINTEGER)/100.00) ,2) CENABRUTTO_BEZRABATU_PLN,
  ZD.RABATPROC * -100 RABATPROC,
  ZD.IDVAT, 
  COALESCE(S1.NAZWA, '') VAT,
  S1.INFOINTEGER VATPROC,
  FN_ROUND(                  ZD.CENANETTO * (1 + ZD.RABATPROC),2) CENANETTO_PLN,
  FN_ROUND(         FN_ROUND(ZD.CENANETTO * (1 + ZD.RABATPROC),2) * ((100+S1.INFOINTEGER)/100.00) ,2) CENABRUTTO_PLN,
  FN_ROUND(         FN_ROUND(ZD.CENANETTO * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) WARTOSCNETTO_PLN,  
  FN_ROUND(FN_ROUND(FN_ROUND(ZD.CENANETTO * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) * (S1.INFOINTEGER/100.00) ,2) WARTOSCVAT_PLN,
  FN_ROUND(FN_ROUND(FN_ROUND(ZD.CENANETTO * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) * ((100+S1.INFOINTEGER)/100.00) ,2) WARTOSCBRUTTO_PLN,
  ZD.ZAKUPNETTO CENAZAKUPUNETTO_PLN,
  FN_ROUND(ZD.ZAKUPNETTO * ZD.ILOSC ,2) WARTOSZAKUPUNETTO_PLN,    
  -- waluta pozycji dokumentu
  ZD.CENAWAL CENABEZRABATU_WAL,
  FN_ROUND(ZD.CENAWAL * ((100+S1.INFOINTEGER)/100.00) ,2) CENABRUTTO_BEZRABATU_WAL,
  FN_ROUND(                  ZD.CENAWAL * (1 + ZD.RABATPROC),2) CENANETTO_WAL,
  FN_ROUND(         FN_ROUND(ZD.CENAWAL * (1 + ZD.RABATPROC),2) * ((100+S1.INFOINTEGER)/100.00) ,2) CENABRUTTO_WAL,
  FN_ROUND(         FN_ROUND(ZD.CENAWAL * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) WARTOSCNETTO_WAL,  
  FN_ROUND(FN_ROUND(FN_ROUND(ZD.CENAWAL * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) * ((100+S1.INFOINTEGER)/100.00) ,2) WARTOSCBRUTTO_WAL,
  WP.KOD WALUTA_KOD,
  ZD.KURSDATA KURS_DATA,
  ZD.KURSL KURS_LICZNIK,
  ZD.KURSM KURS_MIANOWNIK,
  -- waluta dokumentu
  ZD.CENAWALDOK CENABEZRABATU_WALDOK,
  FN_ROUND(ZD.CENAWALDOK * ((100+S1.INFOINTEGER)/100.00) ,2) CENABRUTTO_BEZRABATU_WALDOK,      
  FN_ROUND(                  ZD.CENAWALDOK * (1 + ZD.RABATPROC),2) CENANETTO_WALDOK,
  FN_ROUND(         FN_ROUND(ZD.CENAWALDOK * (1 + ZD.RABATPROC),2) * ((100+S1.INFOINTEGER)/100.00) ,2) CENABRUTTO_WALDOK,
  FN_ROUND(         FN_ROUND(ZD.CENAWALDOK * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) WARTOSCNETTO_WALDOK,  
  FN_ROUND(FN_ROUND(FN_ROUND(ZD.CENAWALDOK * (1 + ZD.RABATPROC),2) * ZD.ILOSC ,2) * ((100+S1.INFOINTEGER)/100.00) ,2) WARTOSCBRUTTO_WALDOK,
  WD.KOD WALUTADOK_KOD,
  ZH.KURSDATA ZAMOWIENIE_KURS_DATA,
  ZH.KURSL ZAMOWIENIE_KURS_LICZNIK,
  ZH.KURSM ZAMOWIENIE_KURS_MIANOWNIK
FROM ZAMDETAIL ZD
JOIN ZAMHEAD ZH ON ZH.ID = ZD.IDHEAD
LEFT JOIN TOWARY TW ON TW.ID=ZD.IDTOWARU
LEFT JOIN SLOWNIK S1 ON S1.ID=ZD.IDVAT
LEFT JOIN SLOWNIK S2 ON S2.ID=ZD.IDJEDNOSTKI
LEFT JOIN WALUTY WP ON WP.ID=ZD.IDWALUTY
LEFT JOIN WALUTY WD ON WD.ID=ZH.IDWALUTY
WHERE ZD.IDHEAD = @ID
  AND ZD.USUNIETY = 0
  AND ZD.ANULOWANY = 0
  AND (COALESCE(ZD.IDWARIANTU, -1) <= 0)
  AND ZD.ARC = 0
ORDER BY ZD.LP, ZD.ID
";
        /// <summary>
        /// The key comes from the IMPEKSP_ID generator, and IDODDZIALU is always written as 1.
        /// </summary>
        public static string ImpekspI = @"
INSERT INTO IMPEKSP (IDIMPEKSP, IDTABELI, IDLICZ, IDODDZIALU, IDSYSTEMOUT,
    IDOUT, IDTABELIOUT, NUMERDOK, WERSJAZRODLA, ARC)
VALUES (
    GEN_ID(IMPEKSP_ID, 1), 
    @IDTABELI, 
    @IDLICZ, 
    1, 
    @IDSYSTEMOUT, 
    @IDOUT, 
    @IDTABELIOUT, 
    @NUMERDOK, 
    @WERSJAZRODLA, 
    @ARC
)
";
    }

    public int IloscZlecen(int aIdEkspKonf)
    {
        // 0 is the fallback value passed to GetScalar along with the query.
        return GetScalar<int>(SQL.IloscZlecen, 0, P("IDEKSPKONF", aIdEkspKonf));
    }

    public void DodajPowiazanieIMPEKSP(IDbTransaction t, int aIdTabeliMilaFen, int aIdRekorduMilaFen, int aIdSystemOut, string aIdOut, 
        string aNumerDokOut, int aWersjaZrodla, int aArc = 0)
    {
        // aIdTabeliMilaFen fills both IDTABELI and IDTABELIOUT, so the link row names the same
        // table id on both sides.
        ExecuteNonQuery(SQL.ImpekspI, t,
            P("IDTABELI", aIdTabeliMilaFen),
           P("IDLICZ", aIdRekorduMilaFen),
            P("IDSYSTEMOUT", aIdSystemOut),
            P("IDOUT", aIdOut),
            P("IDTABELIOUT", aIdTabeliMilaFen),
            P("NUMERDOK", aNumerDokOut),
            P("WERSJAZRODLA", aWersjaZrodla),
            P("ARC", aArc)
       );
    }

    public void AktualizujZamowienie(IDbTransaction t, int aId, int aExxId, string aNumerExx)
    {
        // Sets STATUS 1 and STAN 1 with today's date. The CASE branches keep a state above 0 and
        // an existing acceptance date, so only the first call fixes them, while EXXID and NUMEREXX
        // are overwritten on every call.
        ExecuteNonQuery(@"
UPDATE ZAMHEAD SET 
  EXXID = @EXXID, 
  NUMEREXX = @NUMEREXX,
  STATUS = @STATUS,
  STAN = CASE WHEN STAN > 0 THEN STAN ELSE @STAN END,
  DATAAKCEPTACJI = CASE WHEN DATAAKCEPTACJI > CAST('31.12.1899' AS TIMESTAMP) THEN DATAAKCEPTACJI ELSE @DATAAKCEPTACJI END
WHERE ID = @ID
",
t,
            P("ID", aId),
            P("EXXID", aExxId),
            P("NUMEREXX", aNumerExx),
            P("STATUS", 1),     // Zaakceptowane
            P("STAN", 1),
            P("DATAAKCEPTACJI", DateTime.Today)
        );
        // Raised after the update and on the same transaction, so it is part of the same unit of
        // work as the order change.
        EVENT("ZAMOWIENIE", t);
    }

    public void UaktualnijEkspHeadStatus(IDbTransaction t, int aId, int aStatus, string aStatusInfo = "", string aLog = "")
    {
        // The info text is cut with Left(250) before binding, while aLog is bound as given. Both
        // are always written, so calling with the defaults replaces any earlier info and log.
        ExecuteNonQuery(SQL.EkspheadU, t,
           P("ID", aId),
           P("STATUS", aStatus),
           P("STATUSINFO", aStatusInfo.Left(250)),
           P("LOG", aLog));
        // Only the header update raises an event; the detail update below does not.
        EVENT("EKSPHEAD", t);
    }

    public void UaktualnijEkspDetailStatus(IDbTransaction t, int aId, int aStatus, string aStatusInfo = "", string aNumerDok = "")
    {
        // NUMERDOK is cut with Left(50) and the info with Left(250), and no EVENT follows this
        // update.
        ExecuteNonQuery(@"
UPDATE EKSPDETAIL SET 
  STATUS = @STATUS,
  STATUSINFO = @STATUSINFO,
  NUMERDOK = @NUMERDOK
WHERE ID = @ID
", t,
          P("ID", aId),
          P("STATUS", aStatus),
          P("STATUSINFO", aStatusInfo.Left(250)),
          P("NUMERDOK", aNumerDok.Left(50)));
    }

    /// <summary>Stores the invoice's id and number in the outside system.</summary>
    public void AktualizujFakture(IDbTransaction t, int aId, int aExxId, string aNumerExx)
    {
        // Only the two outside fields change, and unlike AktualizujZamowienie no status is set and
        // no EVENT is raised.
        ExecuteNonQuery("UPDATE FAKHEAD SET EXXID = @EXXID, NUMEREXX = @NUMEREXX WHERE ID = @ID", t,
            P("ID", aId),
            P("EXXID", aExxId),
            P("NUMEREXX", aNumerExx));
    }
}
