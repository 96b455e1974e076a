// Stand-in for Exx, the outside finance-accounting program, which can't be had here: its
// registers of contractors, products, order documents and invoices kept in one data file,
// exx.dat, in the Exx folder. A line a record: REGISTER|ID|CODE|KEY|NAME, then for an order
// document one |PRODUCTID;QUANTITY;NETPRICE;NETVALUE;VAT;GROSS per line (invariant numbers).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Exx
{
    public class ExxRekord
    {
        public string Rejestr { get; set; }
        public int Id { get; set; }
        public string Kod { get; set; }
        public string Klucz { get; set; }
        public string Nazwa { get; set; }
        public string[] Pozycje { get; set; }
    }

    public class ExxBaza
    {
        public const string KONTRAHENCI = "KONTRAHENCI";
        public const string TOWARY = "TOWARY";
        public const string DOKUMENTY = "DOKUMENTY";
        public const string FAKTURY = "FAKTURY";
        public static readonly string[] Rejestry = { KONTRAHENCI, TOWARY, DOKUMENTY, FAKTURY };

        private readonly List<ExxRekord> rekordy;

        public string Plik { get; }

        /// <summary>Opens the data file of the Exx folder; a folder without one throws.</summary>
        public ExxBaza(string aFolder)
        {
            Plik = Path.Combine(aFolder, "exx.dat");
            if (!File.Exists(Plik))
                throw new FileNotFoundException($"brak danych Exx ({Plik})");
            rekordy = File.ReadAllLines(Plik).Where(l => l.Trim() != "").Select(l => l.Split('|')).Select(f => new ExxRekord
            {
                Rejestr = f[0],
                Id = int.Parse(f[1]),
                Kod = f[2],
                Klucz = f[3],
                Nazwa = f[4],
                Pozycje = f.Skip(5).ToArray()
            }).ToList();
        }

        public int Ilosc(string aRejestr) => rekordy.Count(r => r.Rejestr == aRejestr);

        public ExxRekord Znajdz(string aRejestr, string aKlucz) => rekordy.FirstOrDefault(r => r.Rejestr == aRejestr && r.Klucz == aKlucz);

        /// <summary>
        /// Adds a record with the next id of its register and saves the file; a document with no
        /// code gets Exx's own number.
        /// </summary>
        public ExxRekord Dodaj(string aRejestr, string aKod, string aKlucz, string aNazwa, params (string IdTowaru, decimal Ilosc, decimal Cena, decimal Netto, decimal Vat, decimal Brutto)[] aPozycje)
        {
            int id = rekordy.Where(r => r.Rejestr == aRejestr).Select(r => r.Id).DefaultIfEmpty().Max() + 1;
            ExxRekord rekord = new ExxRekord
            {
                Rejestr = aRejestr,
                Id = id,
                Kod = aKod ?? $"ZO/{id}/{DateTime.Today.Year}",
                Klucz = aKlucz,
                Nazwa = aNazwa,
                Pozycje = aPozycje.Select(p => string.Join(";", p.IdTowaru, Liczba(p.Ilosc), Liczba(p.Cena), Liczba(p.Netto), Liczba(p.Vat), Liczba(p.Brutto))).ToArray()
            };
            string linia = string.Join("|", new[] { rekord.Rejestr, id.ToString(), rekord.Kod, rekord.Klucz, rekord.Nazwa }.Concat(rekord.Pozycje));
            string[] wymagane = new[] { rekord.Kod, rekord.Klucz }.Concat(aPozycje.Select(p => p.IdTowaru)).ToArray();
            if (wymagane.Any(string.IsNullOrEmpty) || wymagane.Append(aNazwa ?? "").Any(s => s.IndexOfAny(new[] { '|', ';', '\n', '\r' }) >= 0))
                throw new ArgumentException($"Exx: puste pole lub niedozwolony znak w rekordzie: {linia}");
            File.AppendAllText(Plik, linia + Environment.NewLine);
            rekordy.Add(rekord);
            return rekord;
        }

        private static string Liczba(decimal d) => d.ToString(CultureInfo.InvariantCulture);
    }
}
