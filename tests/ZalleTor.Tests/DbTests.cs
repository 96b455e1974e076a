/*
 * Runs the database layer against a fresh database per test. xUnit builds a new instance for each
 * test, so the constructor connects ZalleTorDb to that Baza file and Dispose tears both down. The
 * tests cover rounding of order-line amounts, the start and end stamps set by export header
 * statuses, and which fields an order update keeps.
 */
using GoNetCommon.Entities;
using ZalleTor;
using ZalleTor.Tests;
using Xunit;

public sealed class DbTests : IDisposable
{
    private readonly Baza baza = new Baza();
    private readonly ZalleTorDb db = new ZalleTorDb();

    public DbTests() => db.Connect("localhost", baza.Sciezka);

    public void Dispose()
    {
        // The connection is closed first, while the Baza it points at still exists.
        db.Close();
        baza.Dispose();
    }

    [Fact]
    public void ZamdetailZaokraglaCenePotemWartoscPotemVat()
    {
        baza.Sql("INSERT INTO SLOWNIK (ID, NAZWA, INFOINTEGER) VALUES (1, '23%', 23)");
        baza.Sql("INSERT INTO ZAMHEAD (ID) VALUES (1)");
        baza.Sql("INSERT INTO ZAMDETAIL (IDHEAD, CENANETTO, RABATPROC, IDVAT, ILOSC) VALUES (1, 10.005, -0.1, 1, 3)");

        Zamdetail z = Assert.Single(db.GetEntities<Zamdetail>(ZalleTorDb.SQL.Zamdetail, db.P("ID", 1), db.P("IDSYSTEMOUT", 5), db.P("WERSJAZRODLA", 0)));

        // The expected values follow 10.005 × 0.9 = 9.0045 → 9.00, × 3 = 27.00, 23% → 6.21, sum
        // 33.21. With the unrounded price, 9.0045 × 3 = 27.0135 would round to 27.01 instead.
        Assert.Equal((9.00m, 27.00m, 6.21m, 33.21m), (z.Cenanetto_pln, z.Wartoscnetto_pln, z.Wartoscvat_pln, z.Wartoscbrutto_pln));
    }

    [Fact]
    public void EkspheadDataStartRazDataKoniecPrzyKazdymStatusiePowyzej1()
    {
        baza.Sql("INSERT INTO EKSPHEAD (ID, IDEKSPKONF) VALUES (1, 1)");
        object Kolumna(string nazwa) => baza.Sql($"SELECT {nazwa} FROM EKSPHEAD WHERE ID = 1");

        db.UaktualnijEkspHeadStatus(null, 1, 1);
        object start = Kolumna("DATASTART");
        Assert.True((DateTime)start > new DateTime(1900, 1, 1));
        Assert.Equal(DBNull.Value, Kolumna("DATAKONIEC"));

        // The pauses keep stamps from successive calls distinct, so the later DATAKONIEC can
        // compare greater than the earlier one.
        Thread.Sleep(50);
        db.UaktualnijEkspHeadStatus(null, 1, 2, "info", "log");
        object koniec = Kolumna("DATAKONIEC");
        Thread.Sleep(50);
        db.UaktualnijEkspHeadStatus(null, 1, 4);

        Assert.Equal(start, Kolumna("DATASTART"));
        Assert.True((DateTime)Kolumna("DATAKONIEC") > (DateTime)koniec);
    }

    [Fact]
    public void AktualizujZamowienieZostawiaStanIWczesniejszaAkceptacje()
    {
        baza.Sql("INSERT INTO ZAMHEAD (ID) VALUES (1)");
        baza.Sql("INSERT INTO ZAMHEAD (ID, STAN, DATAAKCEPTACJI) VALUES (2, 2, '2026-01-05')");

        db.AktualizujZamowienie(null, 1, 11, "ZO/1");
        db.AktualizujZamowienie(null, 2, 12, "ZO/2");

        object Zamowienie(int id) =>
            baza.Sql($"SELECT EXXID || ' ' || NUMEREXX || ' ' || STATUS || ' ' || STAN || ' ' || CAST(DATAAKCEPTACJI AS DATE) FROM ZAMHEAD WHERE ID = {id}");
        Assert.Equal($"11 ZO/1 1 1 {DateTime.Today:yyyy-MM-dd}", Zamowienie(1));
        Assert.Equal("12 ZO/2 1 2 2026-01-05", Zamowienie(2));
    }
}
