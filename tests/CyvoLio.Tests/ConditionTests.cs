using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyvoLio.Tests
{
    public class ConditionTests : FormTests
    {
        [Fact]
        public void ConditionList_FillsEveryComboAndRestoresSavedChoices()
        {
            // Only buy combo 3 and sell combo 2 get a saved choice, so the other eight combos
            // should show no text.
            WriteConfig(StartStub(), choices: new JObject { ["buyConditionComboBox3"] = "매수A", ["sellConditionComboBox2"] = "매도B" });
            var f = Login();

            var combos = Ui.Get(() => new[] { f.buyConditionComboBox, f.buyConditionComboBox2, f.buyConditionComboBox3, f.buyConditionComboBox4, f.buyConditionComboBox5,
                f.buyConditionComboBox6, f.buyConditionComboBox7, f.sellConditionComboBox, f.sellConditionComboBox2, f.sellConditionComboBox3 }
                .Select(c => string.Join("|", c.Items.Cast<string>()) + "=" + c.Text).ToArray());
            // Each entry reads "items=text". The blank first item comes before the two conditions
            // in the stub's data.
            Assert.Equal(new[] { "|매수A|매도B=", "|매수A|매도B=", "|매수A|매도B=매수A", "|매수A|매도B=", "|매수A|매도B=", "|매수A|매도B=", "|매수A|매도B=",
                "|매수A|매도B=", "|매수A|매도B=매도B", "|매수A|매도B=" }, combos);
        }

        [Fact]
        public void EmptyConditionList_GivesTheTestCondition()
        {
            // The edit empties the conditions array in this test's copy of market.json, so CNSRLST
            // answers with no data.
            WriteConfig(StartStub(m => m["conditions"] = new JArray()));
            var f = Open();

            Ui.WaitFor(() => f.messagTextBox.Text.Contains("조건식 없음"), "no conditions");
            // The test condition appears only in the first buy combo; the sell combo keeps only
            // its blank entry.
            Assert.Equal(new[] { "", "CyvoLio_테스트" }, Ui.Get(() => f.buyConditionComboBox.Items.Cast<string>().ToArray()));
            Assert.Equal(new[] { "" }, Ui.Get(() => f.sellConditionComboBox.Items.Cast<string>().ToArray()));
        }

        [Fact]
        public void Start_ListsTheBuyConditionsMembersAndFillsTheirQuotes()
        {
            WriteConfig(StartStub(), choices: Choose("매수A", "매도B"));
            var f = Login();
            Ui.Do(() => f.startButton.PerformClick());

            // 매도B's member 000200 is not listed: it is chosen in no buy combo. 거래대금 comes with the quote.
            Ui.WaitFor(() => f.conditionItemDataGridView.RowCount == 1 && "50".Equals(f.conditionItemDataGridView["조건종목_거래대금", 0].Value), "포착 row and quote");
            Assert.Equal(new[] { "포착 000100 가나 10,000 1.01 100 5,000 매수A 0" }, Rows(f.conditionItemDataGridView,
                "조건종목_구분", "조건종목_종목코드", "조건종목_종목명", "조건종목_현재가", "조건종목_등락률", "조건종목_전일대비", "조건종목_거래량", "조건종목_조건식", "조건종목_편입횟수"));
        }

        [Fact]
        public void ExitSignal_MarksTheRows이탈()
        {
            WriteConfig(StartStub(), choices: Choose("매수A", ""));
            var f = Start();
            Ui.WaitFor(() => f.conditionItemDataGridView.RowCount == 1, "포착 row");

            // "001" is the seq that the stub's data gives 매수A. "D" removes 000100 from it and
            // sends the exit signal.
            stub.Signal("001", "000100", "D");
            Ui.WaitFor(() => "이탈".Equals(f.conditionItemDataGridView["조건종목_구분", 0].Value), "이탈");
        }

        [Fact]
        public void Settings_ChoicesWrittenOnCloseAndRestoredOnTheNextStart()
        {
            WriteConfig(StartStub());
            var f = Login();
            Ui.Do(() =>
            {
                f.buyConditionComboBox2.SelectedItem = "매수A";
                f.sellConditionComboBox3.SelectedItem = "매도B";
                // Closing the form writes config.json. Combos left unchosen are saved as "".
                f.Close();
            });

            var saved = JObject.Parse(File.ReadAllText(DataPath("config.json")));
            Assert.Equal(new[] { "매수A", "매도B", "" }, new[] { (string)saved["buyConditionComboBox2"], (string)saved["sellConditionComboBox3"], (string)saved["buyConditionComboBox"] });
            // This second form reads the file written above and logs in to the same stub process,
            // which is still running.
            var g = Login();
            Assert.Equal(new[] { "매수A", "매도B", "" }, Ui.Get(() => new[] { g.buyConditionComboBox2.Text, g.sellConditionComboBox3.Text, g.buyConditionComboBox.Text }));
        }
    }
}
