/*
 * Shows the SQLite adapter end to end: a console-logging adapter creates a Ticket table, inserts
 * two rows with bound parameters, reads a count as a string scalar, maps rows onto Ticket, checks
 * the table exists, drops it and checks again. The last query targets a table that does not exist;
 * the tests show such a failure is logged and yields an empty list, so its Count is printed
 * without a try block.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelvoTix.Adapters.Example
{
    /// <summary>
    /// One row of the example's ticket table; Id is stored as the Ulid's text.
    /// </summary>
    public class Ticket
    {
        /// <summary>
        /// Written as Ulid.ToString text on insert and parsed back into a Ulid when Execute maps
        /// rows.
        /// </summary>
        public Ulid Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A long, matching SQLite's 64-bit INTEGER; the tuple literals use 2L and 4L so the bound
        /// values are long too.
        /// </summary>
        public long Seats { get; set; }
    }

    static class Program
    {
        static async Task Main()
        {
            // Disposing the factory at the end lets the console logger write out what it holds.
            using (var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole()))
            {
                ISqliteAdpater adapter = new SqliteAdpater(loggerFactory.CreateLogger<SqliteAdpater>());

                await adapter.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS Ticket (Id TEXT, Title TEXT, Seats INTEGER)");
                foreach (var (title, seats) in new[] { ("Opening night", 2L), ("Matinee", 4L) })
                {
                    await adapter.ExecuteNonQuery("INSERT INTO Ticket (Id, Title, Seats) VALUES (@id, @title, @seats)", new List<SqliteParameter>
                    {
                        new SqliteParameter("@id", Ulid.NewUlid().ToString()),
                        new SqliteParameter("@title", title),
                        new SqliteParameter("@seats", seats)
                    });
                }

                // COUNT(*) is an integer in SQLite but is asked for as a string here, e.g. "2"
                // after the two inserts.
                Console.WriteLine($"Count: {await adapter.ExecuteScalar<string>("SELECT COUNT(*) FROM Ticket")}");
                foreach (var ticket in await adapter.Execute<Ticket>("SELECT Id, Title, Seats FROM Ticket"))
                {
                    Console.WriteLine($"Ticket {ticket.Id}: {ticket.Title}, {ticket.Seats} seat(s)");
                }

                Console.WriteLine($"Table exists: {await adapter.CheckIfTableExists("Ticket")}");
                await adapter.DropTableByName("Ticket");
                Console.WriteLine($"Table exists after drop: {await adapter.CheckIfTableExists("Ticket")}");

                var missing = await adapter.Execute<Ticket>("SELECT Id FROM MissingTable");
                Console.WriteLine($"Rows from a missing table: {missing.Count}");
            }
        }
    }
}
