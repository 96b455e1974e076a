/*
 * Plain property holders with no logic of their own. GoNetDb.GetEntities matches each result
 * column to a property ignoring case, so the upper-case Firebird column ID fills Id. It converts
 * the value to the property's type, leaves the property at its default when the column is NULL and
 * skips columns with no property. GetDbEntities takes the [Table] name as given and otherwise the
 * class name upper-cased, so Kontrahent reads KONTRAHENT.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

// Rows of the tables and views of the schema (src/schema.sql); GoNetDb fills the properties by
// column name. A class without [Table] reads the table of its own name.
namespace GoNetCommon.Entities
{
    public class Ekspkonf
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
        public int Idsystemout { get; set; }
        public int Wersjazrodla { get; set; }
        /// <summary>
        /// Bit field tested with GetBit against the bit numbers in EW.
        /// </summary>
        public int Opcje { get; set; }
        /// <summary>
        /// KEY=VALUE lines, such as IDKONFIMPORT=1, in the form StringList.ValueNL reads.
        /// </summary>
        public string Dodatkowe { get; set; }
        /// <summary>
        /// The Exx folder; FKConnector treats a whitespace-only value as empty too.
        /// </summary>
        public string Sciezka { get; set; }
    }

    public class Konfimport
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }

    [Table("V_EKSPHEAD")]
    public class Eksphead
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public int Idoperatora { get; set; }
        public string Operator { get; set; }
        public int Eksphead_cnt { get; set; }
        public int Ekspdetail_cnt { get; set; }
        public int Wazny { get; set; }
    }

    [Table("V_EKSPDETAIL")]
    public class Ekspdetail
    {
        public int Id { get; set; }
        public int Idtabeli { get; set; }
        public int Idrekordu { get; set; }
        public string Rekord_kod { get; set; }
        public int Rekord_usuniety { get; set; }
        public int Rekord_iloscpozycji2 { get; set; }
        public int Rekord_status { get; set; }
        public int Rekord_stan { get; set; }
        public string Rekord_exxid { get; set; }
        public string Rekord_exxkod { get; set; }
        public int Rekord_blokada { get; set; }
        public int Rekord_impeksp { get; set; }
    }

    public class Kontrahent
    {
        public int Id { get; set; }
        public string Skrotnazwy { get; set; }
        public string Nazwa { get; set; }
        public string Prostynip { get; set; }
    }

    /// <summary>
    /// Named explicitly because the class name upper-cased would give TOWAR.
    /// </summary>
    [Table("TOWARY")]
    public class Towar
    {
        public int Id { get; set; }
        public string Skrotnazwy { get; set; }
        public string Nazwa { get; set; }
    }

    /// <summary>An order as ZalleTorDb.SQL.Zamhead reads it, with its lines from SQL.Zamdetail.</summary>
    public class Zamhead
    {
        public int Id { get; set; }
        public string Numerstr { get; set; }
        public string Kontrahent_skrotnazwy { get; set; }
        public string Kontrahent_prostynip { get; set; }
        /// <summary>
        /// EksportujZamowienie sets this only when the header row was found.
        /// </summary>
        public Zamdetail[] Pozycje { get; set; }
    }

    public class Zamdetail
    {
        /// <summary>
        /// Empty when the product has no Exx id; SprawdzZamowienie rejects an order with such a
        /// line.
        /// </summary>
        public string Idtowaruout { get; set; }
        public string Towar_skrotnazwy { get; set; }
        public decimal Ilosc { get; set; }
        public decimal Cenanetto_pln { get; set; }
        public decimal Wartoscnetto_pln { get; set; }
        public decimal Wartoscvat_pln { get; set; }
        public decimal Wartoscbrutto_pln { get; set; }
    }

    public class Fakhead
    {
        public int Id { get; set; }
        public string Numerstr { get; set; }
        /// <summary>
        /// Set by ZalleTorExx.IstniejeFaktura to the Exx code, and empty when Exx has no such
        /// invoice.
        /// </summary>
        public string Numerexx { get; set; }
    }
}
