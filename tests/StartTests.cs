/*
 * Checks that a controller starts on a freshly made data folder, with the database worker as its
 * first statistics entry, and that a settings file with an empty database name makes the
 * Controller constructor throw.
 */
using System;
using RalvoZo.Service;
using Xunit;

namespace RalvoZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_OnSampleDataFolder_RunsTheDatabaseWorker()
        {
            using (var rig = new Rig())
            {
                rig.Start();
                Assert.True(rig.Controller.IsStarted);
                Assert.Equal("DATABASE", rig.Controller.Statistics[0].Description);
            }
        }

        [Fact]
        public void Constructor_WithoutDatabaseName_Throws()
        {
            // Only the settings carry the empty name; the rig still builds test.db, so only the
            // constructor is under test.
            using (var rig = new Rig(database: ""))
            {
                Assert.Throws<ArgumentException>(() => new Controller(rig.DataPath));
            }
        }
    }
}
