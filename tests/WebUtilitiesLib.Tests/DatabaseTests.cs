/*
 * Runs WebUtilitiesLib's Database against a TdsServer backed by SQLite, so the SQL in these tests
 * is SQLite's dialect. xUnit builds a new instance for each test, so each test gets its own
 * server, its own in-memory database and a fresh table t.
 */
using System.Data.SqlClient;
using System.Threading.Tasks;
using Xunit;
using ZenveMex.Stubs.SqlServer;

namespace WebUtilitiesLib.Tests
{
    public class DatabaseTests : System.IDisposable
    {
        private readonly ZenveMex.Database.Database db;

        public DatabaseTests()
        {
            // Port 0 lets the OS choose a free port, which is then read back through Port for the
            // connection string.
            var server = new TdsServer(0);
            Task.Run(server.Run);
            // Encrypt=False is needed because the server negotiates no TLS.
            db = new ZenveMex.Database.Database("Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=any;Encrypt=False");
            db.Execute("CREATE TABLE t (id INTEGER, name TEXT, price REAL)");
        }

        public void Dispose()
        {
            db.Dispose();
        }

        [Fact]
        public void ExecutesAndCounts()
        {
            Assert.Equal(2, db.Execute("INSERT INTO t VALUES (1, 'a', 1.5), (2, NULL, 2.5)"));
            Assert.Equal(1, db.Execute("UPDATE t SET name = 'b' WHERE id = 2"));
            // COUNT(*) comes back as a bigint column, so the scalar is the long 2L rather than the
            // int 2.
            Assert.Equal(2L, db.GetScalar("SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void GetsRecords()
        {
            db.Execute("INSERT INTO t VALUES (1, 'a', 1.5), (2, NULL, 2.5)");
            var strings = db.GetRecords<string>("SELECT name FROM t ORDER BY id");
            Assert.Equal("a", strings[0][0]);
            // The name column holds only text and NULL, so it is sent as nvarchar, and the NULL
            // row reads as null.
            Assert.Null(strings[1][0]);
            var values = db.GetRecords<object>("SELECT id, name, price FROM t WHERE id = 1");
            Assert.Equal(new object[] { 1L, "a", 1.5 }, values[0]);
        }

        [Fact]
        public void BadSqlThrows()
        {
            Assert.Contains("no such table: nope", Assert.Throws<SqlException>(() => db.Execute("SELECT * FROM nope")).Message);
        }
    }
}
