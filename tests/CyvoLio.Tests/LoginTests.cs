using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyvoLio.Tests
{
    public class LoginTests : FormTests
    {
        [Fact]
        public void Login_ShowsConnectedStatusAccountAndBalance()
        {
            WriteConfig(StartStub());
            var f = Login();

            Assert.Equal("1234567890", Ui.Get(() => f.accountLabel.Text));
            Assert.NotNull(Ui.Get(() => f.connectionStatusLabel.Image));
            // 500,000 is the stub's 10 shares × 50,000. "-" and False are an empty 매도보류 and an
            // unchecked 매도제외, and no split buys are counted yet.
            Assert.Equal(new[] { "000300 10 500,000 - False 0" }, Rows(f.stockDataGridView, "잔고_종목코드", "잔고_가능수량", "잔고_매입금액", "잔고_매도보류", "잔고_매도제외", "잔고_트레이딩뷰매수횟수"));
            // 1,000,000 won to order with ÷ 10 stocks
            Assert.Equal("100,000", Ui.Get(() => f.onceAmountLabel.Text));
        }

        [Theory]
        [InlineData("", "test-secret")]
        [InlineData("test-key", "")]
        public void EmptyKey_ShowsWarningAndConnectsNothing(string apiKey, string secretKey)
        {
            // Nothing listens on port 1; the test checks that no connection is even attempted.
            WriteConfig("http://127.0.0.1:1", apiKey, secretKey);
            var f = Open(o => o.autoStartCheckBox.Checked = true);

            // The warning is any open form other than MainForm. It must be closed, or it stays
            // open on the shared UI thread for later tests.
            Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Any(o => !(o is MainForm)), "warning box");
            Ui.Do(() => Application.OpenForms.Cast<Form>().Where(o => !(o is MainForm)).ToList().ForEach(o => o.Close()));
            Assert.False(Ui.Get(() => f.autoStartCheckBox.Checked));
            Assert.Equal(0, Count(f, "접속중"));
            Assert.Equal("키움 미연결", Ui.Get(() => f.connectionStatusLabel.Text));
        }

        [Fact]
        public void WrongKeys_ShowBrokersMessage()
        {
            // With a wrong secret the stub answers return_code 3, and its return_msg is what the
            // form must show.
            WriteConfig(StartStub(), "test-key", "wrong");
            var f = Open();

            Ui.WaitFor(() => f.messagTextBox.Text.Contains("secretkey가 올바르지 않습니다"), "broker's message");
            Assert.Equal("키움 미연결", Ui.Get(() => f.connectionStatusLabel.Text));
        }
    }

    public class HogaPriceTests
    {
        [Fact]
        public void Steps_TakeTheTickOfTheBandThePriceIsIn()
        {
            var hoga = new HogaPrice();
            Assert.Equal(1999, hoga.getHogaPrice(1997, 2, "000100"));
            Assert.Equal(2005, hoga.getHogaPrice(1999, 2, "000100"));
            // 19990 + 10 = 20000, which is in the 50 band, so the next step gives 20050.
            Assert.Equal(20050, hoga.getHogaPrice(19990, 2, "000100"));
            // 199800 + 100 = 199900, then + 100 = 200000. Landing on the bound does not change the
            // tick of the step already taken.
            Assert.Equal(200000, hoga.getHogaPrice(199800, 2, "000100"));
            Assert.Equal(501000, hoga.getHogaPrice(500000, 1, "000100"));
            Assert.Equal(50000, hoga.getHogaPrice(50000, 0, "000100"));
            // negative steps: down from the band the price is in
            Assert.Equal(9980, hoga.getHogaPrice(10000, -2, "000100"));
            Assert.Equal(4990, hoga.getHogaPrice(5000, -1, "000100"));
            // Going down from 500000 still takes its 1000 tick, not the 500 tick of the band
            // below.
            Assert.Equal(499000, hoga.getHogaPrice(500000, -1, "000100"));
        }
    }
}
