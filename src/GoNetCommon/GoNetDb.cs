/*
 * Holds one FbConnection that Connect must open before any other call, and sends every statement
 * through Run. Run uses a caller's transaction as given and leaves it to the caller to commit. A
 * null transaction gets one of its own, committed only after the statement succeeds. GetEntities
 * maps rows onto objects by reflection, GetDbEntities builds its SELECT from the entity class, and
 * the BLOKADY helpers build record locks on an insert that fails while the record is held.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;

namespace GoNetCommon
{
    /// <summary>
    /// The program's Firebird database. A null transaction makes a statement run in its own
    /// transaction, committed at once.
    /// </summary>
    public class GoNetDb
    {
        public FbConnection Connection { get; private set; }

        /// <summary>Whether this is the main database, read from its USTAWIENIA.</summary>
        public bool BazaGlowna => GetScalar("SELECT WARTOSC FROM USTAWIENIA WHERE NAZWA = @NAZWA", "0", P("NAZWA", "BAZAGLOWNA")) == "1";

        /// <summary>Opens the database with Firebird's ISC_USER and ISC_PASSWORD.</summary>
        public void Connect(string aHost, string aPath)
        {
            // User and password come from the ISC_USER and ISC_PASSWORD environment variables;
            // unset variables leave them null.
            Connection = new FbConnection(new FbConnectionStringBuilder
            {
                DataSource = aHost,
                Database = aPath,
                UserID = Environment.GetEnvironmentVariable("ISC_USER"),
                Password = Environment.GetEnvironmentVariable("ISC_PASSWORD"),
                Charset = "UTF8"
            }.ToString());
            // Throws when the server or file can't be reached; GoNetConsoleApp.OnStart catches and
            // logs that.
            Connection.Open();
        }

        public void Close() => Connection?.Dispose();

        /// <summary>
        /// A null value becomes DBNull so it is sent as SQL NULL; the name gets the @ that the SQL
        /// text uses.
        /// </summary>
        public FbParameter P(string aName, object aValue) => new FbParameter("@" + aName, aValue ?? DBNull.Value);

        /// <summary>
        /// Read committed with record versions, waiting on lock conflicts instead of failing at
        /// once; aTylkoOdczyt picks a read-only transaction.
        /// </summary>
        public IDbTransaction StartTransaction(bool aTylkoOdczyt) =>
            Connection.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait
                    | (aTylkoOdczyt ? FbTransactionBehavior.Read : FbTransactionBehavior.Write)
            });

        private TResult Run<TResult>(IDbTransaction t, string aSql, FbParameter[] aParams, Func<FbCommand, TResult> aRun)
        {
            // A transaction is opened here only for a null t; a caller's transaction is neither
            // committed nor disposed here.
            FbTransaction own = t == null ? Connection.BeginTransaction() : null;
            try
            {
                using FbCommand cmd = new FbCommand(aSql, Connection, (FbTransaction)t ?? own);
                cmd.Parameters.AddRange(aParams);
                TResult result = aRun(cmd);
                // Reached only when aRun returned, so a failing statement leaves its own
                // transaction disposed uncommitted and the exception goes to the caller.
                own?.Commit();
                return result;
            }
            finally
            {
                own?.Dispose();
            }
        }

        public int ExecuteNonQuery(string aSql, IDbTransaction t, params FbParameter[] aParams) =>
            Run(t, aSql, aParams, cmd => cmd.ExecuteNonQuery());

        public T GetScalar<T>(string aSql, T aDefault, params FbParameter[] aParams)
        {
            // Always runs with a null transaction, so a scalar read commits on its own and can't
            // join a caller's transaction.
            object v = Run(null, aSql, aParams, cmd => cmd.ExecuteScalar());
            // No row or NULL gives aDefault; otherwise the value is converted, e.g. the text '1'
            // for BazaGlowna stays a string and the RETURNING ID of ZalozBlokade becomes an int.
            return v == null || v is DBNull ? aDefault : (T)Convert.ChangeType(v, typeof(T));
        }

        /// <summary>Posts the event in the given transaction.</summary>
        public void EVENT(string aName, IDbTransaction t) =>
            ExecuteNonQuery("EXECUTE BLOCK (N VARCHAR(63) = @N) AS BEGIN POST_EVENT :N; END", t, P("N", aName));

        /// <summary>Reads the rows of a query into new T, filling the properties named as the columns.</summary>
        public T[] GetEntities<T>(string aSql, params FbParameter[] aParams) where T : new() =>
            Run(null, aSql, aParams, cmd =>
            {
                List<T> list = new List<T>();
                using FbDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    T e = new T();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        // Looked up per column and ignoring case, so column KONTRAHENT_SKROTNAZWY
                        // fills Kontrahent_skrotnazwy; a column with no such property is skipped.
                        PropertyInfo p = typeof(T).GetProperty(r.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (p != null && !r.IsDBNull(i))
                            p.SetValue(e, Convert.ChangeType(r.GetValue(i), p.PropertyType));
                    }
                    list.Add(e);
                }
                return list.ToArray();
            });

        /// <summary>The rows of T's table or view whose columns hold the given values, in ID order.</summary>
        public T[] GetDbEntities<T>(params (string Column, object Value)[] aWhere) where T : new()
        {
            string table = typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name.ToUpperInvariant();
            // Each pair becomes COLUMN = @COLUMN, joined by AND; e.g. ("ID", 5) gives " WHERE ID =
            // @ID" with parameter @ID = 5, and no pairs gives no WHERE at all.
            string where = aWhere.Length == 0 ? "" : " WHERE " + string.Join(" AND ", aWhere.Select(w => $"{w.Column} = @{w.Column}"));
            // The table or view needs an ID column for the ORDER BY.
            return GetEntities<T>($"SELECT * FROM {table}{where} ORDER BY ID", aWhere.Select(w => P(w.Column, w.Value)).ToArray());
        }

        public T GetDbEntity<T>(int aId) where T : class, new() => GetDbEntities<T>(("ID", aId)).FirstOrDefault();

        /// <summary>Stores a message to an operator (aIdNadawcy -1: the system).</summary>
        public void DodajWiadomosc(IDbTransaction t, int aTyp, int aIdNadawcy, int aIdOdbiorcy, string aTemat, string aTresc) =>
            ExecuteNonQuery("INSERT INTO WIADOMOSCI (TYP, IDNADAWCY, IDODBIORCY, TEMAT, TRESC) VALUES (@TYP, @IDNADAWCY, @IDODBIORCY, @TEMAT, @TRESC)", t,
                P("TYP", aTyp), P("IDNADAWCY", aIdNadawcy), P("IDODBIORCY", aIdOdbiorcy), P("TEMAT", aTemat), P("TRESC", aTresc));

        /// <summary>
        /// Takes the edit lock of a record. A record locked already gives false, and aOpis says who
        /// holds it and since when.
        /// </summary>
        public bool ZalozBlokade(int aIdTabeli, int aIdRekordu, int aIdOperatora, out string aOpis, out int aIdBlokady)
        {
            // Set before the try so both outs have values on every path.
            aOpis = "";
            aIdBlokady = -1;
            try
            {
                // Any FbException from this insert is first taken as a lock held by someone else.
                // On success the new BLOKADY ID is what UsunBlokade later needs.
                aIdBlokady = GetScalar("INSERT INTO BLOKADY (IDTABELI, IDREKORDU, IDOPERATORA) VALUES (@IDTABELI, @IDREKORDU, @IDOPERATORA) RETURNING ID", -1,
                    P("IDTABELI", aIdTabeli), P("IDREKORDU", aIdRekordu), P("IDOPERATORA", aIdOperatora));
                return true;
            }
            catch (FbException)
            {
                // Describes the holder as 'first last od DATA', or as 'operator N od DATA' when
                // there is no operator row or a name part is NULL.
                aOpis = GetScalar<string>(@"SELECT COALESCE(O.IMIE || ' ' || O.NAZWISKO, 'operator ' || B.IDOPERATORA) || ' od ' || B.DATA
FROM BLOKADY B LEFT JOIN OPERATOR O ON O.ID = B.IDOPERATORA WHERE B.IDTABELI = @IDTABELI AND B.IDREKORDU = @IDREKORDU", null,
                    P("IDTABELI", aIdTabeli), P("IDREKORDU", aIdRekordu));
                // No lock row for the record means the insert failed for another reason, so the
                // original exception is rethrown.
                if (aOpis == null)
                    throw;
                return false;
            }
        }

        public void UsunBlokade(int aIdBlokady) => ExecuteNonQuery("DELETE FROM BLOKADY WHERE ID = @ID", null, P("ID", aIdBlokady));
    }
}
