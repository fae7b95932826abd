/*
 * Checks the tab-separated data sheets: a shipped food sheet is read through GameData by row name,
 * key list and typed or raw cell, and a hand-made sheet reports its bad lines on the console while
 * its good rows load.
 */
using System;
using System.IO;
using Base;
using Xunit;

namespace FieldHospital.Tests
{
    // The data sheets every job reads: a shipped sheet's rows and typed columns, and a malformed sheet reported line by line.
    public class GameDataSheetTests
    {
        [Fact]
        public void A_shipped_sheet_gives_its_named_rows_and_typed_columns()
        {
            Assert.Equal(0.5f, GameData.Food.half_rations.food_consumption_mod_float);
            Assert.Equal(new[] { "half_rations", "normal_rations", "nutritious_rations" }, GameData.Food.Keys);
            Assert.True(GameData.Food.HasKey("normal_rations"));
            Assert.Equal("0.5", GameData.Food["half_rations"].GetCell("food_consumption_mod")[0]);
        }

        [Fact]
        public void A_malformed_sheet_is_reported_line_by_line_and_its_good_rows_still_load()
        {
            GameData.DataSheet_Food sheet = new GameData.DataSheet_Food { Name = "TEC_Food" };
            string log = Log(() => sheet.Parse(
                "id\tfood_consumption_mod\talcohol_consumption_mod\tfood_morale_hit\n" +
                "half_rations\t0.5\t0\t-2\n" +
                "normal_rations\t1\t0\t0\textra\n" +
                "half_rations\t2\t0\t0\n" +
                "\t1\t1\t1\n" +
                "nutritious_rations\tplenty\t1\t3\n"));

            Assert.Contains("TEC_Food, line 3: has 5 cells for 4 columns", log);
            Assert.Contains("TEC_Food, line 4: repeats the key 'half_rations'", log);
            Assert.Contains("TEC_Food, line 5: has no key", log);
            Assert.Contains("TEC_Food, line 6:", log);
            // The first half_rations row wins over its repeat, and the over-long normal_rations
            // row still loads.
            Assert.Equal(0.5f, sheet.half_rations.food_consumption_mod_float);
            Assert.Equal(1f, sheet.normal_rations.food_consumption_mod_float);
            Assert.Equal(new[] { "half_rations", "normal_rations", "nutritious_rations" }, sheet.Keys);
        }

        private static string Log(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Console output is restored in finally, so a throwing parse leaves later output
                // unredirected.
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
