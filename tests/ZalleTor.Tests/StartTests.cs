/*
 * Checks how the program starts. A non-numeric EKSPKONF_ID is reported together with an example
 * command line. Each faulty export configuration stops the run with exit code 1 before any order
 * lookup. A valid configuration with no queued orders ends without contacting Exx.
 */
using ZalleTor;
using ZalleTor.Tests;
using Xunit;

public class StartTests
{
    [Fact]
    public void BezKonfiguracjiEksportuPodajePrzykladIKonczySieBledem()
    {
        // abc does not parse as an ID, so the run reports a missing configuration.
        var (kod, log) = Baza.Program("-DBPATH=x", "-EKSPKONF_ID=abc");

        Assert.NotEqual(0, kod);
        Assert.Contains("Nie określono konfiguracji eksportu (EKSPKONF_ID)!", log);
        Assert.Contains("Przykładowe parametry: -DBHOST=127.0.0.1 -NOCLOSE -LOGLEVEL=0 -DBPATH=alias -EKSPKONF_ID=51 -ZWZADANIA_ID=-23", log);
    }

    [Fact]
    public void ZlaKonfiguracjaZatrzymujeProgram()
    {
        using Baza baza = new Baza();
        baza.Sql("INSERT INTO EKSPKONF (ID, NAZWA, IDSYSTEMOUT) VALUES (2, 'Inny system', 99)");
        baza.Sql($"INSERT INTO EKSPKONF (ID, IDSYSTEMOUT, SCIEZKA) VALUES (3, {ZalleTorExx.ID_SYSTEMOUT}, '/nie/ma/takiego')");
        baza.Sql($"INSERT INTO EKSPKONF (ID, IDSYSTEMOUT, DODATKOWE) VALUES (4, {ZalleTorExx.ID_SYSTEMOUT}, 'INNE=1')");
        // The C# \n puts a real line break inside the SQL string, so IDKONFIMPORT=7 is read as its
        // own entry and then not found.
        baza.Sql($"INSERT INTO EKSPKONF (ID, IDSYSTEMOUT, DODATKOWE) VALUES (5, {ZalleTorExx.ID_SYSTEMOUT}, 'X=0\nIDKONFIMPORT=7')");

        foreach (var (id, blad) in new[] {
            (9, "Nie udało się pobrać konfiguracji eksportu o ID = 9!"),
            (2, "Konfiguracja eksportu o podanym ID = 2 nie dotyczy programu Exx"),
            (3, "Nieprawidłowa ścieżka do katalogu instalacyjnego (/nie/ma/takiego)!"),
            (4, "Konfiguracja eksportu o podanym ID = 4 nie zawiera prawidłowej konfiguracji importu!"),
            (5, "Nie znaleziono konfiguracji importu o podanym ID = 7!") })
        {
            var (kod, log) = baza.Uruchom($"-EKSPKONF_ID={id}");
            Assert.Equal(1, kod);
            Assert.Contains(blad, log);
            // The absence of this message shows the run stopped before looking for queued orders.
            Assert.DoesNotContain("Brak zleceń", log);
        }
    }

    [Fact]
    public void BezZlecenNieLaczySieZExx()
    {
        using Baza baza = new Baza();

        var (kod, log) = baza.Uruchom("-EKSPKONF_ID=1");

        Assert.Contains("Pobrano konfigurację eksportu \"Eksport Exx\" (ekspkonf.id=1)", log);
        Assert.Contains("konfiguracja importu \"Import Exx\"", log);
        Assert.Contains("Brak zleceń do eksportu", log);
        // Neither Exx message pattern appears, showing that no Exx connection was attempted.
        Assert.DoesNotContain("Exx (", log);
        Assert.DoesNotContain("Exx:", log);
    }
}
