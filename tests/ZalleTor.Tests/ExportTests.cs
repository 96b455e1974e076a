/*
 * Runs whole export passes end to end. Each test starts with one seeded contractor, product,
 * one-line order and invoice, plus an exx.dat file in the Exx folder. It queues export orders with
 * Zlec and runs the program with Uruchom. It then checks the per-order result from Wynik, the rows
 * written to the database and the text in exx.dat. Every test gets a fresh Baza, disposed
 * afterwards.
 */
using ZalleTor.Tests;
using Xunit;

public sealed class ExportTests : IDisposable
{
    private readonly Baza baza = new Baza();
    /// <summary>
    /// The file is read on each access, so it shows its contents after the program has run.
    /// </summary>
    private string Exx => File.ReadAllText(Path.Combine(baza.Exx, "exx.dat"));

    /// <summary>Contractor 1, product 1, order 1 of them, invoice 1 that Exx holds.</summary>
    public ExportTests()
    {
        baza.Sql("INSERT INTO KONTRAHENT (SKROTNAZWY, NAZWA, NIP) VALUES ('ACME', 'ACME sp. z o.o.', '123-456-78-90')");
        baza.Sql("INSERT INTO TOWARY (SKROTNAZWY, NAZWA) VALUES ('T1', 'Towar')");
        baza.Sql("INSERT INTO SLOWNIK (NAZWA, INFOINTEGER) VALUES ('23%', 23)");
        baza.Sql("INSERT INTO ZAMHEAD (NUMERSTR, IDKONTRAHENTA) VALUES ('ZAM/1', 1)");
        baza.Sql("INSERT INTO ZAMDETAIL (IDHEAD, IDTOWARU, ILOSC, CENANETTO, IDVAT) VALUES (1, 1, 2, 10, 1)");
        baza.Sql("INSERT INTO FAKHEAD (NUMERSTR) VALUES ('FS/1')");
        // FS/1 in this FAKTURY line matches the seeded invoice's NUMERSTR, which is how that
        // invoice gets linked to Exx record 1.
        File.WriteAllText(Path.Combine(baza.Exx, "exx.dat"), "FAKTURY|1|FV/1/2026|FS/1|ACME\n");
    }

    public void Dispose() => baza.Dispose();

    [Fact]
    public void EksportujeZlecenieDoExx()
    {
        int id = baza.Zlec((25, 1), (42, 1), (52, 1), (4, 1));

        Assert.Equal(0, baza.Uruchom("-EKSPKONF_ID=1").Kod);

        Assert.Equal("2 Wyeksportowano 4/4: 2,2,2,2", baza.Wynik(id));
        // LOG holds one CRLF-terminated line per exported item, so four lines split into five
        // parts.
        Assert.Equal(4, baza.Sql("SELECT LOG FROM EKSPHEAD WHERE ID = 1").ToString().Split("\r\n").Length - 1);
        Assert.Equal("25 1 ACME,42 1 T1", baza.Sql("SELECT LIST(IDTABELI || ' ' || IDOUT || ' ' || NUMERDOK) FROM IMPEKSP"));
        Assert.Equal($"1 1 1 ZO/1/{DateTime.Today.Year}", baza.Sql("SELECT STATUS || ' ' || STAN || ' ' || EXXID || ' ' || NUMEREXX FROM ZAMHEAD"));
        Assert.Equal("1 FV/1/2026", baza.Sql("SELECT EXXID || ' ' || NUMEREXX FROM FAKHEAD"));
        // The dashes of the NIP are stripped in the Exx record.
        Assert.Contains("KONTRAHENCI|1|ACME|1234567890|ACME sp. z o.o.\n", Exx);
        Assert.Contains("TOWARY|1|T1|T1|Towar\n", Exx);
        // The line values read as quantity 2, price 10, net 20, VAT 23% of 20 = 4.6, gross 24.6.
        Assert.Contains($"DOKUMENTY|1|ZO/1/{DateTime.Today.Year}|ZAM/1|ACME|1;2;10;20;4.6;24.6\n", Exx);

        // Queuing the same contractor again is refused as already linked, giving header status 4
        // and item status 3.
        id = baza.Zlec((25, 1));
        baza.Uruchom("-EKSPKONF_ID=1");

        Assert.Equal("4 Wyeksportowano 0/1: 3", baza.Wynik(id));
        Assert.Contains("jest już powiązany", (string)baza.Sql("SELECT STATUSINFO FROM EKSPDETAIL WHERE IDEKSPHEAD = @P0", id));
    }

    [Fact]
    public void TrybTestowyPodajeIlosciRekordowExx()
    {
        // -TEST only reports how many records each Exx section holds. The seeded exx.dat has one
        // FAKTURY line and no KONTRAHENCI lines.
        var (kod, log) = baza.Uruchom("-EKSPKONF_ID=1", "-TEST");

        Assert.Equal(0, kod);
        Assert.Contains("Exx KONTRAHENCI: 0", log);
        Assert.Contains("Exx FAKTURY: 1", log);
    }

    [Fact]
    public void ZlecenieNiezgodneLubPrzeterminowaneJestPomijane()
    {
        baza.Sql("UPDATE EKSPKONF SET OPCJE = 1");
        int niezgodne = baza.Zlec((25, 1));
        // No WHERE is needed here: only the first order exists yet, so it alone claims two items
        // while holding one.
        baza.Sql("UPDATE EKSPHEAD SET ILOSCPOZYCJI = 2");
        int przeterminowane = baza.Zlec((25, 1));
        baza.Sql("UPDATE EKSPHEAD SET DATAWAZNOSCI = '2026-01-01' WHERE ID = @P0", przeterminowane);

        baza.Uruchom("-EKSPKONF_ID=1");

        Assert.StartsWith("4 niezgodna ilość pozycji", baza.Wynik(niezgodne));
        Assert.Equal("6 zlecenie eksportu przeterminowane: 0", baza.Wynik(przeterminowane));
        // Each skipped order sends one message to recipient 1, and neither writes to exx.dat.
        Assert.Equal(2L, baza.Sql("SELECT COUNT(*) FROM WIADOMOSCI WHERE IDODBIORCY = 1 AND TEMAT LIKE 'Problem przy eksporcie%'"));
        Assert.DoesNotContain("KONTRAHENCI", Exx);
    }

    [Fact]
    public void RekordyNieDoEksportuDajaOstrzezeniaLubBledy()
    {
        baza.Sql("INSERT INTO KONTRAHENT (SKROTNAZWY, NIP, USUNIETY) VALUES ('USUNIETY', '1', 1)");
        baza.Sql("INSERT INTO KONTRAHENT (SKROTNAZWY) VALUES ('BEZNIP')");
        baza.Sql("INSERT INTO TOWARY (SKROTNAZWY, NAZWA) VALUES ('T2', 'Zajęty')");
        baza.Sql("INSERT INTO BLOKADY (IDTABELI, IDREKORDU, IDOPERATORA) VALUES (42, 2, 1)");
        baza.Sql("INSERT INTO ZAMHEAD (NUMERSTR, IDKONTRAHENTA, STATUS) VALUES ('ZAM/2', 1, 2)");
        baza.Sql("INSERT INTO ZAMHEAD (NUMERSTR, IDKONTRAHENTA, STAN) VALUES ('ZAM/3', 1, 1)");
        baza.Sql("INSERT INTO ZAMDETAIL (IDHEAD, IDTOWARU, ILOSC) SELECT ID, 1, 1 FROM ZAMHEAD WHERE ID > 1");
        int ostrzezenia = baza.Zlec((25, 2), (52, 2), (52, 3), (42, 2));
        // Table number 99 and the contractor without a NIP both end with item status 3, unlike the
        // warnings above.
        int bledy = baza.Zlec((99, 1), (25, 3));

        baza.Uruchom("-EKSPKONF_ID=1");

        Assert.Equal("3 Wyeksportowano 0/4: 8,5,5,6", baza.Wynik(ostrzezenia));
        Assert.Equal("4 Wyeksportowano 0/2: 3,3", baza.Wynik(bledy));
        Assert.Contains("jest w trakcie edycji (Jan Kowalski od ", (string)baza.Sql("SELECT LIST(STATUSINFO) FROM EKSPDETAIL"));
        Assert.Equal(1L, baza.Sql("SELECT COUNT(*) FROM BLOKADY"));

        // DODATKOWE takes newline-separated KEY=VALUE lines. IDKONFIMPORT is kept because a
        // configuration without it is rejected, and the new flag lets order 3, which has STAN 1,
        // export.
        baza.Sql("UPDATE EKSPKONF SET DODATKOWE = 'IDKONFIMPORT=1' || ASCII_CHAR(10) || 'ZAMHEAD_IGNORUJ_STAN_GONET=1'");
        int ignorujStan = baza.Zlec((25, 1), (42, 1), (52, 3));
        baza.Uruchom("-EKSPKONF_ID=1");

        Assert.Equal("2 Wyeksportowano 3/3: 2,2,2", baza.Wynik(ignorujStan));
    }
}
