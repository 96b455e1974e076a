using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using ZalleTor;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleTor.Tests;

/// <summary>
/// A new database made from src/schema.sql on the local Firebird server, with an operator, an import
/// configuration and export configuration 1 for Exx, whose folder Exx is a new empty one.
/// </summary>
public sealed class Baza : IDisposable
{
    public string Sciezka { get; } = Path.Combine(Path.GetTempPath(), $"zalletor_{Guid.NewGuid():N}.fdb");
    public string Exx { get; } = Directory.CreateTempSubdirectory("exx").FullName;
    public string Cs => new FbConnectionStringBuilder { DataSource = "localhost", Database = Sciezka, Charset = "UTF8",
        UserID = Environment.GetEnvironmentVariable("ISC_USER"), Password = Environment.GetEnvironmentVariable("ISC_PASSWORD") }.ToString();

    public Baza()
    {
        FbConnection.CreateDatabase(Cs);
        using (FbConnection c = new FbConnection(Cs))
        {
            FbScript skrypt = new FbScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            skrypt.Parse();
            FbBatchExecution wsad = new FbBatchExecution(c);
            wsad.AppendSqlStatements(skrypt);
            wsad.Execute();
        }
        Sql("INSERT INTO OPERATOR (IMIE, NAZWISKO) VALUES ('Jan', 'Kowalski')");
        Sql("INSERT INTO KONFIMPORT (NAZWA) VALUES ('Import Exx')");
        Sql($"INSERT INTO EKSPKONF (NAZWA, IDSYSTEMOUT, DODATKOWE, SCIEZKA) VALUES ('Eksport Exx', {ZalleTorExx.ID_SYSTEMOUT}, 'IDKONFIMPORT=1', @P0)", Exx);
    }

    /// <summary>Runs SQL with @P0, @P1 ... and gives the first column of its first row.</summary>
    public object Sql(string sql, params object[] p)
    {
        using FbConnection c = new FbConnection(Cs);
        c.Open();
        using FbCommand cmd = new FbCommand(sql, c);
        for (int i = 0; i < p.Length; i++)
            cmd.Parameters.AddWithValue($"@P{i}", p[i]);
        return cmd.ExecuteScalar();
    }

    /// <summary>Queues a valid order of operator 1 for configuration 1 with rows (table, record); gives its id.</summary>
    public int Zlec(params (int Tabela, int Rekord)[] wiersze)
    {
        object id = Sql("INSERT INTO EKSPHEAD (IDEKSPKONF, IDOPERATORA, ILOSCPOZYCJI, DATAWAZNOSCI) VALUES (1, 1, @P0, DATEADD(1 DAY TO CURRENT_TIMESTAMP)) RETURNING ID", wiersze.Length);
        foreach (var (tabela, rekord) in wiersze)
            Sql($"INSERT INTO EKSPDETAIL (IDEKSPHEAD, IDTABELI, IDREKORDU, IDSYSTEMOUT) VALUES (@P0, @P1, @P2, {ZalleTorExx.ID_SYSTEMOUT})", id, tabela, rekord);
        return (int)id;
    }

    /// <summary>The order's STATUS and STATUSINFO, then its rows' STATUS in ID order.</summary>
    public string Wynik(int id) => $"{Sql("SELECT STATUS || ' ' || STATUSINFO FROM EKSPHEAD WHERE ID = @P0", id)}: " +
        Sql("SELECT LIST(STATUS) FROM (SELECT STATUS FROM EKSPDETAIL WHERE IDEKSPHEAD = @P0 ORDER BY ID)", id);

    /// <summary>Runs the program as Main does, against this database; gives its exit code and output.</summary>
    public (int Kod, string Log) Uruchom(params string[] args) => Program(args.Append($"-DBPATH={Sciezka}").ToArray());

    public static (int Kod, string Log) Program(params string[] args)
    {
        StringWriter log = new StringWriter();
        TextWriter stary = Console.Out;
        Console.SetOut(log);
        try
        {
            return (ZalleTorExx.Main(args), log.ToString());
        }
        finally
        {
            Console.SetOut(stary);
        }
    }

    public void Dispose()
    {
        FbConnection.ClearAllPools();
        FbConnection.DropDatabase(Cs);
        Directory.Delete(Exx, true);
    }
}
