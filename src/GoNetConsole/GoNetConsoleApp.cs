/*
 * Run drives a console program. It parses the switches into ConsoleEnv, builds the Log, then calls
 * the virtual steps in a fixed order, while subclasses supply the database object and the work.
 * BeginLock and EndLock wrap a named Mutex, so runs for the same class name and id exclude each
 * other across processes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GoNetCommon;
using GoNetCommon.Consts;

namespace GoNetConsole
{
    /// <summary>Console log; messages below the -LOGLEVEL (0 info, 1 warnings, 2 errors) are left out.</summary>
    public class Log
    {
        private readonly int poziom;

        public Log(int aPoziom) => poziom = aPoziom;

        public void Info(string s) => Pisz(0, "", s);
        public void Warning(string s) => Pisz(1, "UWAGA: ", s);
        public void Error(string s) => Pisz(2, "BŁĄD: ", s);

        private void Pisz(int aPoziom, string aPrefix, string s)
        {
            // Lower levels are dropped; e.g. -LOGLEVEL=1 hides Info but prints warnings and
            // errors, and a non-numeric level falls back to 0 in Run.
            if (aPoziom >= poziom)
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {aPrefix}{s}");
        }
    }

    /// <summary>The switches of the command line: -NAME=value or -NAME.</summary>
    public class ConsoleEnv
    {
        /// <summary>
        /// Switch names compare case-insensitively, and a repeated switch keeps its last value.
        /// </summary>
        private readonly Dictionary<string, string> przelaczniki = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConsoleEnv(string[] args)
        {
            foreach (string a in args)
                if (a.StartsWith("-"))
                {
                    // Splits at the first '=' only, so values may contain '='. -TEST gives key
                    // TEST with value "", and arguments without a leading '-' are ignored.
                    string[] kv = a.Substring(1).Split('=', 2);
                    przelaczniki[kv[0]] = kv.Length > 1 ? kv[1] : "";
                }
        }

        public bool JestPrzelacznik(string aNazwa) => przelaczniki.ContainsKey(aNazwa);

        public string WartoscPrzelacznika(string aNazwa, string aDomyslna) => przelaczniki.TryGetValue(aNazwa, out string v) ? v : aDomyslna;
    }

    /// <summary>
    /// A console program's life: OnCheckArgs, OnCreateDb, OnStart, then OnTest (-TEST) or
    /// OnExecute, and OnStop.
    /// </summary>
    public abstract class GoNetConsoleApp
    {
        private Mutex blokada;

        public GoNetDb GDB { get; private set; }
        public Log L { get; private set; }
        public ConsoleEnv Env { get; private set; }
        public bool TestMode => Env.JestPrzelacznik(CmdLineArgs.TEST);

        public abstract GoNetDb OnCreateDb();
        public abstract void OnExecute();
        public abstract void OnTest();

        public virtual bool OnCheckArgs()
        {
            // A bare -DBPATH with no value counts as missing.
            if (Env.WartoscPrzelacznika(CmdLineArgs.DBPATH, "") != "")
                return true;
            L.Error($"Nie określono bazy danych ({CmdLineArgs.DBPATH})!");
            return false;
        }

        public virtual bool OnStart()
        {
            try
            {
                GDB.Connect(Env.WartoscPrzelacznika(CmdLineArgs.DBHOST, "localhost"), Env.WartoscPrzelacznika(CmdLineArgs.DBPATH, ""));
                return true;
            }
            catch (Exception ex)
            {
                L.Error($"Nie udało się połączyć z bazą danych: {ex.Message}");
                return false;
            }
        }

        public virtual void OnStop() => GDB?.Close();

        /// <summary>Runs the program; the exit code is 1 when it could not start.</summary>
        public int Run(string[] args)
        {
            Env = new ConsoleEnv(args);
            // The log must exist before OnCheckArgs, which writes to it.
            L = new Log(Env.WartoscPrzelacznika(CmdLineArgs.LOGLEVEL, "0").ToIntDef(0));
            int ret = 1;
            if (OnCheckArgs())
            {
                // Created only after the arguments pass, so OnCheckArgs can't use GDB.
                GDB = OnCreateDb();
                if (OnStart())
                {
                    if (TestMode)
                        OnTest();
                    else
                        OnExecute();
                    // Exit code is 0 once the database opened, whatever OnTest or OnExecute did.
                    ret = 0;
                }
                // Runs even when OnStart failed; GoNetDb.Close tolerates a connection never made.
                OnStop();
            }
            // -NOCLOSE waits for Enter, also after a failed start.
            if (Env.JestPrzelacznik(CmdLineArgs.NOCLOSE))
                Console.ReadLine();
            return ret;
        }

        /// <summary>
        /// One run at a time per program and id, across processes: waits up to aTimeout ms, then
        /// logs why and gives false.
        /// </summary>
        public bool BeginLock(int aTimeout, int aId)
        {
            // The name is built from the runtime class and id, e.g. ZalleTorExx_1. The mutex is
            // created unowned, so WaitOne decides ownership.
            blokada = new Mutex(false, $"{GetType().Name}_{aId}");
            try
            {
                if (blokada.WaitOne(aTimeout))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this wait, so it counts as a lock taken.
                return true;
            }
            L.Error($"Konfiguracja {aId} jest już przetwarzana przez inne uruchomienie programu");
            // The mutex was not acquired, so it is only disposed, and EndLock then does nothing.
            blokada.Dispose();
            blokada = null;
            return false;
        }

        public void EndLock()
        {
            // Must run on the thread that took the lock in BeginLock.
            blokada?.ReleaseMutex();
            blokada?.Dispose();
            blokada = null;
        }
    }
}
