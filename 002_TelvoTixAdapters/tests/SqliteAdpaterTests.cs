using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TelvoTix.Adapters.Tests
{
    /// <summary>
    /// Target of the dotted column "Venue.Name", which Execute maps onto TicketRow.Venue.Name.
    /// </summary>
    public class Venue
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Seats starts at -1 and Venue starts non-null so the mapping test can see which members a
    /// NULL column leaves untouched; Note is a field to show fields are mapped as well as
    /// properties.
    /// </summary>
    public class TicketRow
    {
        public Ulid Id { get; set; }
        public long? Seats { get; set; } = -1;
        public Venue Venue { get; set; } = new Venue();
        public string Note;
    }

    public class SqliteAdpaterTests
    {
        private readonly FakeLogger<SqliteAdpater> _logger = new FakeLogger<SqliteAdpater>();
        private readonly ISqliteAdpater _adapter;

        public SqliteAdpaterTests()
        {
            _adapter = new SqliteAdpater(_logger);
        }

        /// <summary>
        /// Dropping first means the table starts empty whatever an earlier run left; inside the
        /// quoted name each " is doubled, so Odd"Name becomes "Odd""Name".
        /// </summary>
        private async Task CreateTable(string name)
        {
            await _adapter.DropTableByName(name);
            await _adapter.ExecuteNonQuery($"CREATE TABLE \"{name.Replace("\"", "\"\"")}\" (Id TEXT, Seats INTEGER, \"Venue.Name\" TEXT, Note TEXT)");
        }

        private Task Insert(string table, string id, object seats, string venue, string note)
        {
            // Values bind by position in column order Id, Seats, Venue.Name, Note; venue and note
            // turn null into DBNull.Value, while seats is an object so callers pass DBNull.Value
            // themselves.
            return _adapter.ExecuteNonQuery($"INSERT INTO {table} VALUES (@id, @seats, @venue, @note)", new List<SqliteParameter>
            {
                new SqliteParameter("@id", id),
                new SqliteParameter("@seats", seats),
                new SqliteParameter("@venue", (object)venue ?? DBNull.Value),
                new SqliteParameter("@note", (object)note ?? DBNull.Value)
            });
        }

        [Fact]
        public async Task ExecuteNonQueryBindsParameters()
        {
            await CreateTable("NonQuery");
            await Insert("NonQuery", "", 3L, "Arena", null);
            await Insert("NonQuery", "", 5L, "Hall", null);

            // Both rows have an empty Id, so the count of 2 shows inserts don't collapse on
            // duplicate values; no log entries means no step failed.
            Assert.Equal("2", await _adapter.ExecuteScalar<string>("SELECT COUNT(*) FROM NonQuery WHERE \"Venue.Name\" IN ('Arena', 'Hall')"));
            Assert.Empty(_logger.Collector.GetSnapshot());
        }

        [Fact]
        public async Task ExecuteScalarReadsOneValueOrNullWhenNoRowMatches()
        {
            await CreateTable("Scalar");
            await Insert("Scalar", "", 5L, "Hall", null);

            Assert.Equal("Hall", await _adapter.ExecuteScalar<string>("SELECT \"Venue.Name\" FROM Scalar WHERE Seats = @seats",
                new List<SqliteParameter> { new SqliteParameter("@seats", 5L) }));
            // No row matches, so the scalar comes back null.
            Assert.Null(await _adapter.ExecuteScalar<string>("SELECT Note FROM Scalar WHERE Seats = 42"));
            Assert.Empty(_logger.Collector.GetSnapshot());
        }

        [Fact]
        public async Task ExecuteMapsColumnsOntoPropertiesDottedPropertiesFieldsAndUlids()
        {
            var id = Ulid.NewUlid();
            await CreateTable("Mapped");
            await Insert("Mapped", id.ToString(), 4L, "Arena", "front row");
            await Insert("Mapped", "", DBNull.Value, null, null);

            // A Ulid's text sorts after the empty string, so with DESC the row with the real Id
            // comes first.
            var rows = await _adapter.Execute<TicketRow>("SELECT * FROM Mapped ORDER BY Id DESC");

            Assert.Equal(2, rows.Count);
            Assert.Equal(id, rows[0].Id);
            Assert.Equal(4L, rows[0].Seats);
            Assert.Equal("Arena", rows[0].Venue.Name);
            Assert.Equal("front row", rows[0].Note);
            // An empty Id text maps to Ulid.Empty, and the NULL Seats leaves the -1 default in
            // place.
            Assert.Equal(Ulid.Empty, rows[1].Id);
            Assert.Equal(-1L, rows[1].Seats);
            Assert.Null(rows[1].Venue.Name);
            Assert.Null(rows[1].Note);
        }

        [Fact]
        public async Task DropTableByNameDropsWhatCheckIfTableExistsFinds()
        {
            // The name with a quote checks that creation, lookup and drop all handle an escaped
            // identifier.
            foreach (var name in new[] { "Dropped", "Odd\"Name" })
            {
                await CreateTable(name);
                Assert.True(await _adapter.CheckIfTableExists(name));

                await _adapter.DropTableByName(name);
                Assert.False(await _adapter.CheckIfTableExists(name));
            }
        }

        [Fact]
        public async Task FailuresAreLoggedNotThrown()
        {
            // Each failing call returns normally: nothing for the non-query, null for the scalar,
            // an empty list for Execute.
            await _adapter.ExecuteNonQuery("INSERT INTO NoSuchTable VALUES (1)");
            Assert.Null(await _adapter.ExecuteScalar<string>("SELECT Id FROM NoSuchTable"));
            Assert.Empty(await _adapter.Execute<TicketRow>("SELECT Id FROM NoSuchTable"));

            var errors = _logger.Collector.GetSnapshot();
            // One Error entry is logged per failure, in call order, with the message
            // "SqliteAdpater:" and the method's name.
            Assert.Equal(new[] { "SqliteAdpater:ExecuteNonQuery", "SqliteAdpater:ExecuteScalar", "SqliteAdpater:Execute" }, errors.Select(e => e.Message));
            Assert.All(errors, e => Assert.Equal(LogLevel.Error, e.Level));
        }
    }
}
