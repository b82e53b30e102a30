/*
 * Checks OracleCommandTextProvider's SQL text and reader helpers without a database. Parameters
 * must carry Oracle's colon prefix, optional clauses must appear only when their arguments ask for
 * them, and reader values must convert or fall back to a default on DBNull.
 */
using System;
using System.Data;
using MdcWebApi.Data;
using Xunit;

namespace MdcWebApi.Tests
{
    public class OracleCommandTextProviderTests
    {
        private readonly OracleCommandTextProvider _provider = new OracleCommandTextProvider();

        [Fact]
        public void ParametersAreNamedWithColons()
        {
            Assert.Equal(":UserId", _provider.MakeParameterName("UserId"));
            Assert.Contains("u.USER_NAME = :UserName", _provider.GetUserText());
            Assert.Contains("DB_ITEM_VALUE = :DBVersion", _provider.IsValidConnectedVersionText());
        }

        [Fact]
        public void OptionalClausesFollowTheirArguments()
        {
            Assert.Contains("mpc.PC_NAME = :DeviceName", _provider.GetAllMachinesText("PC-1"));
            Assert.DoesNotContain("T_SFC_MACHINE_PC", _provider.GetAllMachinesText(null));
            Assert.Contains("where m.MACHINE_ID = :MachineId", _provider.GetMachineStatusesText(0));
            // For statuses, 0 is a machine id like any other and only -1 drops the filter, unlike
            // the stats texts below, where 0 drops it.
            Assert.DoesNotContain(":MachineId", _provider.GetMachineStatusesText(-1));

            foreach (Func<bool, int, string> text in new Func<bool, int, string>[] { _provider.GetStatsProductivityText, _provider.GetStatsMachineDowntimeText })
            {
                string filtered = text(true, 7);
                Assert.Contains("md.SHIFT_ID IS NOT NULL AND", filtered);
                Assert.Contains("md.MACHINE_ID = :MachineId AND", filtered);
                // No SQL Server-style @ parameter may remain in the Oracle text, whichever clauses
                // are present.
                Assert.DoesNotContain("@", filtered);

                string all = text(false, 0);
                Assert.DoesNotContain("SHIFT_ID IS NOT NULL", all);
                Assert.DoesNotContain(":MachineId", all);
                Assert.DoesNotContain("@", all);
            }
        }

        [Fact]
        public void ReaderValuesAreConvertedOrDefaulted()
        {
            DataTable table = new DataTable();
            table.Columns.Add("code", typeof(decimal));
            table.Columns.Add("hours", typeof(double));
            // The int helper must convert a decimal column value: 42m comes back as 42, and the
            // double 1.5 comes back unchanged.
            table.Rows.Add(42m, 1.5d);
            // The second row is all DBNull, and both helpers must then return the default passed
            // to them, -1.
            table.Rows.Add(DBNull.Value, DBNull.Value);

            using (DataTableReader reader = table.CreateDataReader())
            {
                reader.Read();
                Assert.Equal(42, _provider.MakeIntFromReaderObject(reader, "code", -1));
                Assert.Equal(1.5d, _provider.MakeDoubleFromReaderObject(reader, "hours", -1));
                reader.Read();
                Assert.Equal(-1, _provider.MakeIntFromReaderObject(reader, "code", -1));
                Assert.Equal(-1d, _provider.MakeDoubleFromReaderObject(reader, "hours", -1));
            }
        }
    }
}
