/*
 * Gives tests an in-memory SQLite database: the constructor opens one connection and builds the
 * schema, and every context from NewContext shares that connection and its data.
 */
using System;
using Jaltatec.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Jaltatec.Tests
{
    /// <summary>
    /// قاعدة SQLite في الذاكرة بمخطط النموذج، تبقى ما دام الاتصال مفتوحاً.
    /// </summary>
    public sealed class TestDb : IDisposable
    {
        private readonly SqliteConnection _connection = new SqliteConnection("DataSource=:memory:");

        public TestDb()
        {
            // Opened first so EF Core keeps the connection open instead of closing it after each
            // operation, which would drop the in-memory database.
            _connection.Open();
            using var db = NewContext();
            db.Database.EnsureCreated();
        }

        public OperaPosDbContext NewContext() =>
            new OperaPosDbContext(new DbContextOptionsBuilder<OperaPosDbContext>().UseSqlite(_connection).Options);

        /// <summary>
        /// Closing the connection discards the database.
        /// </summary>
        public void Dispose() => _connection.Dispose();
    }
}
