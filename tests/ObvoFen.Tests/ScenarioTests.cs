/*
 * Checks that a meter table survives a save to a scenario file and a load back from it, and that
 * scenario text parses into typed statements that write back as lines.
 */
using System.IO;
using System.Linq;
using ObvoFen.MeterProxyLib;
using ObvoFen.Scenario;
using Xunit;

namespace ObvoFen.Tests
{
    public class ScenarioTests
    {
        [Fact]
        public void TableSavedToAScenarioLoadsBackIntoAnotherTable()
        {
            string file = Path.GetTempFileName();
            MeterTable source = MeterModelTests.LoadTable1(out _);
            // Rows 1 and 3 are set before saving, so the comparison covers values that went
            // through the file.
            source.FindRow(1).RawData.HexString = "00003039";
            source.FindRow(3).RawData.HexString = "53495445";
            Assert.True(source.SaveToScenario(file));

            MeterTable target = MeterModelTests.LoadTable1(out _);
            Assert.True(target.LoadFromScenario(file));
            Assert.Equal(source.RowsById.Values.Select(r => r.RawData.HexString), target.RowsById.Values.Select(r => r.RawData.HexString));
            // Overwriting the file with a single line that gives row 1 a two-byte value makes
            // LoadFromScenario return false.
            File.WriteAllText(file, "T01R01,0102\r\n");
            Assert.False(target.LoadFromScenario(file));
            File.Delete(file);
        }

        [Fact]
        public void LinesOfEachKindAreParsedAndWrittenBack()
        {
            Scenario.Scenario scenario = new Scenario.Scenario();
            // The two leading # lines form one comment block, with each line ending in CRLF; the
            // unparseable zz line still leaves the result true.
            Assert.True(scenario.ParseString("# set up\r\n# meter\r\nsleep 250\r\nT01R02,0B # status\r\nzz\r\n"));

            Assert.Equal(new[] { ScenarioStatement.enStatementType.CommentBlock, ScenarioStatement.enStatementType.Sleep,
                ScenarioStatement.enStatementType.WriteCommand, ScenarioStatement.enStatementType.BadFormat }, scenario.Rows.Select(r => r.Type));
            Assert.Equal("set up\r\nmeter\r\n", scenario.Rows[0].Comment);
            Assert.Equal(250, scenario.Rows[1].SleepInterval);
            Assert.Equal(new[] { 1, 2 }, new[] { scenario.Rows[2].TableId, scenario.Rows[2].RowId });
            Assert.Equal("T01R02,0B #  status", scenario.Rows[2].GetLine());
            Assert.Equal("#zz", scenario.Rows[3].GetLine());
            // A text made only of an unparseable line makes ParseString return false.
            Assert.False(scenario.ParseString("zz\r\n"));

            scenario.ParseString("sleep 1\r\nsleep 2\r\n");
            scenario.MoveStatementUp(scenario.Rows[1]);
            Assert.Equal("sleep 2", scenario.Rows[0].GetLine());
        }
    }
}
