/*
 * Runs BASIC programs through the shared ProgramFixture and checks the lines they print, along
 * with the files they leave in the interpreter's current directory. The first test writes a
 * database and a log, reads rows and metadata back, then inspects both files and deletes them. The
 * second test uses TRAP RESUME NEXT so that each failing statement continues, and PRINT ERR$(ERR)
 * after it shows which error that statement raised.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The DB statements and db functions over System.Data.SQLite and its native library: a
    /// database file written and read back, and the errors the statements and functions raise.
    /// </summary>
    [Collection("Program")]
    public class DatabaseTests
    {
        private readonly ProgramFixture program;

        public DatabaseTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Asked through program.Run on each use, so it gives the interpreter's current directory
        /// as it stands when read.
        /// </summary>
        private string folder => program.Run(() => program.Interpreter.CurrentDirectory);

        [Fact]
        public void ProgramWritesADatabaseFileAndReadsItBack()
        {
            try
            {
                // TO N stores the INSERT's affected-row count, printed as ROWS2; the log is
                // switched off before the QUERY.
                var lines = program.RunLines(
                    "DB 1 OPEN \"db-people.db\"\n" +
                    "DB 1 LOG \"db-people.log\"\n" +
                    "DB 1 WRITE \"CREATE TABLE people (name TEXT, age INTEGER)\"\n" +
                    "DB 1 WRITE \"INSERT INTO people VALUES ('ADA', 36), ('BOB', 41)\" TO N\n" +
                    "DB 1 LOG OFF\nPRINT \"ROWS\" + STR$(N)\n" +
                    "DB 1 QUERY \"SELECT name, age FROM people ORDER BY age\"\n" +
                    "DB 1 READ NEXT\nPRINT db.columns$(1) + \"=\" + db.values$(1) + \" \" + db.datatypes$(1)\n" +
                    "DB 1 READ NEXT\nPRINT db.column$(1, 1) + \"=\" + db.value$(1, 1) + STR$(db.fieldcount(1))\n" +
                    "DB 1 GET \"SELECT SUM(age) FROM people\" TO S$\n" +
                    "PRINT S$ + \" \" + db.alltables$(1) + \":\" + db.tablecolumns$(1, \"people\")\n" +
                    "DB 1 CLOSE\n");

                // ORDER BY age puts ADA (36) first and BOB (41) second; db.fieldcount(1) is 2,
                // giving "name=BOB2", and SUM gives 36 + 41 = 77.
                Assert.Equal(new[] { "ROWS2", "name,age=ADA,36 TEXT,INTEGER", "name=BOB2", "77 people:name,age" }, lines);
                // The rows are in the file, and the log holds the statements written while it was on.
                Assert.Contains("BOB", File.ReadAllText(Path.Combine(folder, "db-people.db")));
                var log = File.ReadAllLines(Path.Combine(folder, "db-people.log"));
                // Only the CREATE and INSERT ran while logging was on, so there are two lines.
                Assert.Equal(2, log.Length);
                Assert.EndsWith("('BOB', 41) (2 affected)", log[1]);
            }
            finally
            {
                // The pattern matches both the .db and the .log file, so a failed assertion still
                // leaves neither behind.
                foreach (string file in Directory.GetFiles(folder, "db-people.*")) File.Delete(file);
            }
        }

        [Fact]
        public void StatementsAndFunctionsRaiseTheirErrors()
        {
            // Each trapped error differs from the one before it, so ERR shows that the line raised it.
            var lines = program.RunLines(
                "TRAP RESUME NEXT\n" +
                "DB 1 NEW\nDB 1 WRITE \"CREATE TABLE t (k TEXT)\"\n" +
                "DB 1 WRITE \"INSERT INTO nowhere VALUES (1)\"\nPRINT ERR$(ERR) + \" \" + db.error$(1)\n" +
                "DB 1 NEW\nPRINT ERR$(ERR)\n" +
                "DB 2 QUERY \"SELECT 1\"\nPRINT ERR$(ERR)\n" +
                "DB 3 OPEN \"db-missing/none.db\"\nPRINT ERR$(ERR)\n" +
                "X$ = db.value$(3, 1)\nPRINT ERR$(ERR)\n" +
                "DB 1 QUERY \"SELECT k FROM t\"\nPRINT eoq(1)\n" +
                "DB 1 WRITE \"INSERT INTO t VALUES ('A')\"\n" +
                "DB 1 QUERY \"SELECT k FROM t\"\nPRINT eoq(1)\n" +
                "DB 1 READ NEXT\nPRINT db.value$(1, 1)\n" +
                "X$ = db.value$(1, 2)\nPRINT ERR$(ERR)\n" +
                "DB 0 CLOSE\nPRINT ERR$(ERR)\n" +
                "DB 1 READ NEXT\nX$ = db.value$(1, 1)\nPRINT ERR$(ERR)\n" +
                "DB 1 CLOSE\nDB 1 CLOSE\nPRINT ERR$(ERR)\n");

            // Reading past the last column and reading after the final row both give Out Of Data.
            // Database 0 gives Illegal Quantity, and a second CLOSE finds the database not open.
            Assert.Equal(new[]
            {
                "Unknown error SQL logic error: no such table: nowhere",
                "Database Open error", "Database Not Open error", "Unable To Complete error", "Database Not Open error",
                "-1", "0", "A",
                "Out Of Data error", "Illegal Quantity error", "Out Of Data error", "Database Not Open error",
            }, lines);
        }
    }
}
