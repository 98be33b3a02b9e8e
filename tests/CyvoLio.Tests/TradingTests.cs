using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyvoLio.Tests
{
    public class TradingTests : FormTests
    {
        /// <summary>
        /// The refusal line that Count looks for; each wait expects the total number of refusals so
        /// far.
        /// </summary>
        const string refused = "이미 매수하거나 포착된 종목";

        [Fact]
        public void EntrySignal_BuysWithTheConditionsAmountAndShowsTheFill()
        {
            WriteConfig(StartStub(), choices: Choose("매수A", ""));
            var f = Start(o => o.buyCondAmountNumericUpDown.Value = 30000);

            stub.Signal("001", "000200", "I");
            // Two trade rows, the order and its fill, and two balance rows: 000300 from the stub
            // data plus the new 000200.
            Ui.WaitFor(() => f.autoDataGridView.RowCount == 2 && f.stockDataGridView.RowCount == 2, "order, fill and balance");
            // 30,000 won at 3,000: 10 shares at market (price sent as 0)
            Assert.Equal(new[] { "매수체결 000200 다라 3,000 10", "매수주문(조건식:매수A) 000200 다라 0 10" }, AutoRows(f));
            Assert.Contains("000200 10 0", Holdings(f));
            // The first entry signal sets the 편입 count to 1.
            Assert.Contains("000200 편입 1", Rows(f.conditionItemDataGridView, "조건종목_종목코드", "조건종목_구분", "조건종목_편입횟수"));

            // A second entry raises the count and buys nothing: the code is held.
            stub.Signal("001", "000200", "I");
            Ui.WaitFor(() => Count(f, refused) == 1, "refused");
            Assert.Contains("000200 편입 2", Rows(f.conditionItemDataGridView, "조건종목_종목코드", "조건종목_구분", "조건종목_편입횟수"));
            Assert.Equal(2, AutoRows(f).Length);
        }

        [Fact]
        public void EntrySignal_LimitOrderMovedByTicksStaysOutstanding()
        {
            WriteConfig(StartStub(), choices: Choose("매수A", ""));
            var f = Start(o =>
            {
                // With these settings 000100 at 10,000 goes 10,000 → 9,990 → 9,980. A buy limit
                // under the stub's price does not fill, so the order stays outstanding.
                o.optionBuyComboBox.SelectedIndex = 0;
                o.buyHogaNumericUpDown.Value = -2;
                o.useOnecAmoutCheckBox.Checked = true;
            });

            // once-amount 100,000 at 10,000: 10 shares, limit 2 ticks below
            stub.Signal("001", "000100", "I");
            Ui.WaitFor(() => f.outstandingDataGridView.RowCount == 1, "outstanding order");
            Assert.Equal(new[] { "매수주문(조건식:매수A) 000100 가나 9,980 10" }, AutoRows(f));

            // With 재매수 off, the outstanding order alone makes the next entry a refusal.
            Ui.Do(() => f.reBuyCheckBox.Checked = false);
            stub.Signal("001", "000100", "I");
            Ui.WaitFor(() => Count(f, refused) == 1, "refused: outstanding");
        }

        [Fact]
        public void EntrySignal_RefusedOutsideTheWindowHeldAtTheLimitOrBoughtBefore()
        {
            WriteConfig(StartStub(), choices: Choose("매수A", "매도B"));
            var f = Start(o =>
            {
                // The window opens two minutes from now, so the first signal falls outside it.
                o.buyTimePicker1.Value = DateTime.Now.AddMinutes(2);
                o.buyTimePicker2.Value = DateTime.Now.AddMinutes(3);
                o.sellRateAllCheckBox.Checked = true;
            });

            stub.Signal("001", "000100", "I");
            Ui.WaitFor(() => f.messagTextBox.Text.Contains("매수설정 시간이 아닙니다"), "outside the window");
            Ui.Do(() =>
            {
                f.buyTimePicker1.Value = DateTime.Today;
                f.buyTimePicker2.Value = DateTime.Today.AddMinutes(1439);
            });
            // 000300 is held from the start in the stub's data.
            stub.Signal("001", "000300", "I");
            Ui.WaitFor(() => Count(f, refused) == 1, "refused: held");
            // The held 000300 already uses the single allowed stock, so 000100 is refused.
            Ui.Do(() => f.totalCountNumericUpDown.Value = 1);
            stub.Signal("001", "000100", "I");
            Ui.WaitFor(() => Count(f, refused) == 2, "refused: stock-count limit");
            Assert.Empty(AutoRows(f));

            // Bought, then sold by the sell condition: 재매수 금지 still refuses it.
            Ui.Do(() => f.totalCountNumericUpDown.Value = 10);
            stub.Signal("001", "000100", "I");
            Ui.WaitFor(() => Holdings(f).Any(h => h.StartsWith("000100")), "bought");
            stub.Signal("002", "000100", "I");
            // Four rows: a buy order and its fill, then a sell order and its fill.
            Ui.WaitFor(() => f.autoDataGridView.RowCount == 4 && !Holdings(f).Any(h => h.StartsWith("000100")), "sold");
            stub.Signal("001", "000100", "I");
            Ui.WaitFor(() => Count(f, refused) == 3, "refused: 재매수 금지");
            Assert.Equal(4, AutoRows(f).Length);
        }

        [Fact]
        public void SplitBuy_AddsToTheHoldingAndKeepsItsCount()
        {
            WriteConfig(StartStub(), choices: Choose("매수A", ""));
            var f = Start(o =>
            {
                o.tradingviewCheckBox.Checked = true;
                o.tradingviewRadioButton2.Checked = true;
                o.tradingviewCountNumericUpDown.Value = 100000;
                o.tradingviewMaxCountCheckBox.Checked = true;
                o.tradingviewMaxCountNumericUpDown.Value = 2;
            });

            // amount: 100,000 at 50,000 = 2 shares
            stub.Signal("001", "000300", "I");
            Ui.WaitFor(() => Holdings(f).SequenceEqual(new[] { "000300 12 1" }), "first add-on");
            // The single record is what keeps the count across the restart at the end of this
            // test.
            var order = JArray.Parse(File.ReadAllText(DataPath("orders.json"))).Single();
            Assert.Equal(new[] { "000300", "조건식분할매수", "1" }, new[] { (string)order["종목코드"], (string)order["구분"], (string)order["트레이딩뷰매수횟수"] });

            // percent: 10% of 600,000 = 1 share
            Ui.Do(() => f.tradingviewRadioButton1.Checked = true);
            stub.Signal("001", "000300", "I");
            Ui.WaitFor(() => Holdings(f).SequenceEqual(new[] { "000300 13 2" }), "second add-on");

            // The count has reached the maximum of 2, so this third signal buys nothing.
            stub.Signal("001", "000300", "I");
            Ui.WaitFor(() => f.messagTextBox.Text.Contains("분할매수 최대횟수를 초과"), "max count");
            Ui.Do(() =>
            {
                f.tradingviewMaxCountCheckBox.Checked = false;
                f.tradingviewMaxCheckBox.Checked = true;
                // The holding already cost 13 × 50,000 = 650,000, above this 500,000 limit.
                f.tradingviewMaxNumericUpDown.Value = 500000;
            });
            stub.Signal("001", "000300", "I");
            Ui.WaitFor(() => f.messagTextBox.Text.Contains("분할매수 최대한도를 초과"), "max amount");
            // Two add-ons, each with an order row and a fill row; the two refusals added none.
            Assert.Equal(4, AutoRows(f).Length);

            Ui.Do(() => f.Close());
            // The new form gets the count of 2 back from orders.json.
            var g = Login();
            Assert.Equal(new[] { "000300 13 2" }, Holdings(g));
        }

        [Fact]
        public void SellSignal_SellsTheRateOfTheHoldingAndRefreshesTheBalance()
        {
            WriteConfig(StartStub(), choices: Choose("", "매도B"));
            var f = Start();

            // 50% of 10 shares at market
            stub.Signal("002", "000300", "I");
            // 50% of 10 shares is 5, leaving 5.
            Ui.WaitFor(() => f.autoDataGridView.RowCount == 2 && Holdings(f).SequenceEqual(new[] { "000300 5 0" }), "sold half");
            Assert.Equal(new[] { "매도체결 000300 마바 50,000 5", "매도주문(조건식:매도B) 000300 마바 50,000 5" }, AutoRows(f));
            Assert.Equal(new[] { "매도 000300 마바 매도B" }, Rows(f.conditionISellDataGridView, "매도조건_구분", "매도조건_종목코드", "매도조건_종목명", "매도조건_조건식"));
        }

        [Fact]
        public void SellSignal_SkippedWhenExcludedOrBeforeTheHoldTime()
        {
            WriteConfig(StartStub(), choices: Choose("", "매도B"));
            var f = Start(o => o.delaySellCheckBox.Checked = true);

            // 매도제외 is checked on the only balance row, so this signal adds a sell row but no
            // order.
            Ui.Do(() => f.stockDataGridView["잔고_매도제외", 0].Value = true);
            stub.Signal("002", "000300", "I");
            Ui.WaitFor(() => f.conditionISellDataGridView.RowCount == 1, "sell row");
            Ui.Do(() =>
            {
                f.stockDataGridView["잔고_매도제외", 0].Value = false;
                // With delaySell on, a 매도보류 time of 23:59:59 is still ahead, so this sell is
                // skipped too.
                f.stockDataGridView["잔고_매도보류", 0].Value = "23:59:59";
            });
            stub.Signal("002", "000300", "I");
            Ui.WaitFor(() => f.conditionISellDataGridView.RowCount == 2, "sell row");
            Assert.Empty(AutoRows(f));

            // 00:00:00 has already passed, so the next signal sells.
            Ui.Do(() => f.stockDataGridView["잔고_매도보류", 0].Value = "00:00:00");
            stub.Signal("002", "000300", "I");
            Ui.WaitFor(() => f.autoDataGridView.RowCount == 2, "sold after the hold time");
        }
    }
}
