using System.Drawing;
using System.Windows.Forms;

namespace CyvoLio
{
    // Written by hand: panels that flow, grid columns from name lists.
    partial class MainForm
    {
        private System.ComponentModel.IContainer components;
        internal ComboBox buyConditionComboBox, buyConditionComboBox2, buyConditionComboBox3, buyConditionComboBox4, buyConditionComboBox5, buyConditionComboBox6, buyConditionComboBox7;
        internal ComboBox sellConditionComboBox, sellConditionComboBox2, sellConditionComboBox3, optionBuyComboBox;
        internal NumericUpDown buyCondAmountNumericUpDown, buyCondAmountNumericUpDown2, buyCondAmountNumericUpDown3, buyCondAmountNumericUpDown4, buyCondAmountNumericUpDown5, buyCondAmountNumericUpDown6, buyCondAmountNumericUpDown7;
        internal NumericUpDown sellCondRateNumericUpDown, sellCondRateNumericUpDown2, sellCondRateNumericUpDown3, buyHogaNumericUpDown, totalCountNumericUpDown;
        internal NumericUpDown tradingviewPercentNumericUpDown, tradingviewCountNumericUpDown, tradingviewMaxNumericUpDown, tradingviewMaxCountNumericUpDown;
        internal CheckBox autoStartCheckBox, autoBuyCheckBox, autoSellCheckBox, reBuyCheckBox, useOnecAmoutCheckBox, oneBuyCheckBox, delaySellCheckBox, sellRateAllCheckBox;
        internal CheckBox tradingviewCheckBox, tradingviewMaxCheckBox, tradingviewMaxCountCheckBox;
        internal RadioButton tradingviewRadioButton1, tradingviewRadioButton2;
        internal DateTimePicker buyTimePicker1, buyTimePicker2;
        internal Label accountLabel, onceAmountLabel;
        internal Button startButton;
        internal TextBox messagTextBox;
        internal DataGridView conditionItemDataGridView, conditionISellDataGridView, stockDataGridView, outstandingDataGridView, autoDataGridView;
        internal ToolStripStatusLabel connectionStatusLabel;
        internal Timer accountTimer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();
            Text = Constants.PROGRAM_ALIAS;
            ClientSize = new Size(1400, 860);

            // 설정
            accountLabel = new Label { AutoSize = true, Text = "-" };
            onceAmountLabel = new Label { AutoSize = true, Text = "0" };
            startButton = new Button { Text = "시작", AutoSize = true };
            startButton.Click += startButton_Click;
            optionBuyComboBox = combo();
            optionBuyComboBox.Items.AddRange(new object[] { "00 지정가", "03 시장가" });
            optionBuyComboBox.SelectedIndex = 1;
            buyTimePicker1 = timePicker(9, 0);
            buyTimePicker2 = timePicker(15, 20);
            var settings = flow(
                pair("계좌", accountLabel), pair("1회 금액", onceAmountLabel),
                autoStartCheckBox = check("자동시작", true), startButton,
                autoBuyCheckBox = check("자동매수"), autoSellCheckBox = check("자동매도"),
                pair("주문", optionBuyComboBox), pair("호가", buyHogaNumericUpDown = num(-20, 20, 0)),
                pair("매수시간", buyTimePicker1, buyTimePicker2), pair("최대종목수", totalCountNumericUpDown = num(1, 1000, 10)),
                reBuyCheckBox = check("재매수 금지", true), useOnecAmoutCheckBox = check("1회 금액 사용"), oneBuyCheckBox = check("1주 매수"),
                delaySellCheckBox = check("매도보류"), sellRateAllCheckBox = check("전량 매도"),
                tradingviewCheckBox = check("분할매수"),
                tradingviewRadioButton1 = new RadioButton { Text = "%", AutoSize = true, Checked = true },
                tradingviewPercentNumericUpDown = num(1, 100, 10),
                tradingviewRadioButton2 = new RadioButton { Text = "금액", AutoSize = true },
                tradingviewCountNumericUpDown = num(0, 1000000000, 100000, 10000),
                tradingviewMaxCheckBox = check("최대금액"), tradingviewMaxNumericUpDown = num(0, 10000000000, 10000000, 100000),
                tradingviewMaxCountCheckBox = check("최대횟수"), tradingviewMaxCountNumericUpDown = num(1, 100, 3));

            // 매수 조건식 7개, 매도 조건식 3개
            var conditions = flow(
                pair("매수1", buyConditionComboBox = combo(), buyCondAmountNumericUpDown = amount()),
                pair("매수2", buyConditionComboBox2 = combo(), buyCondAmountNumericUpDown2 = amount()),
                pair("매수3", buyConditionComboBox3 = combo(), buyCondAmountNumericUpDown3 = amount()),
                pair("매수4", buyConditionComboBox4 = combo(), buyCondAmountNumericUpDown4 = amount()),
                pair("매수5", buyConditionComboBox5 = combo(), buyCondAmountNumericUpDown5 = amount()),
                pair("매수6", buyConditionComboBox6 = combo(), buyCondAmountNumericUpDown6 = amount()),
                pair("매수7", buyConditionComboBox7 = combo(), buyCondAmountNumericUpDown7 = amount()),
                pair("매도1", sellConditionComboBox = combo(), sellCondRateNumericUpDown = num(1, 100, 50), new Label { Text = "%", AutoSize = true }),
                pair("매도2", sellConditionComboBox2 = combo(), sellCondRateNumericUpDown2 = num(1, 100, 50), new Label { Text = "%", AutoSize = true }),
                pair("매도3", sellConditionComboBox3 = combo(), sellCondRateNumericUpDown3 = num(1, 100, 50), new Label { Text = "%", AutoSize = true }));

            conditionItemDataGridView = grid("조건종목_구분", "조건종목_종목코드", "조건종목_종목명", "조건종목_현재가", "조건종목_등락률", "조건종목_전일대비",
                "조건종목_거래량", "조건종목_거래대금", "조건종목_조건식", "조건종목_시간", "조건종목_매수", "조건종목_편입횟수");
            conditionISellDataGridView = grid("매도조건_구분", "매도조건_종목코드", "매도조건_종목명", "매도조건_현재가", "매도조건_가능수량", "매도조건_조건식", "매도조건_시간");
            stockDataGridView = grid("잔고_종목코드", "잔고_가능수량", "잔고_매입금액", "잔고_매도보류", "잔고_매도제외", "잔고_트레이딩뷰매수횟수");
            outstandingDataGridView = grid("미체결_종목코드");
            autoDataGridView = grid("자동_구분", "자동_종목코드", "자동_종목명", "자동_가격", "자동_수량", "자동_시간");
            messagTextBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(400, 200) };

            var grids = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            for (int i = 0; i < 3; i++)
            {
                grids.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
            }
            grids.Controls.Add(box("조건검색 종목", conditionItemDataGridView), 0, 0);
            grids.Controls.Add(box("자동주문", autoDataGridView), 1, 0);
            grids.Controls.Add(box("잔고", stockDataGridView), 0, 1);
            grids.Controls.Add(box("매도조건 종목", conditionISellDataGridView), 1, 1);
            grids.Controls.Add(box("미체결", outstandingDataGridView), 0, 2);
            grids.Controls.Add(box("메시지", messagTextBox), 1, 2);

            connectionStatusLabel = new ToolStripStatusLabel("키움 미연결");
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(connectionStatusLabel);

            accountTimer = new Timer(components) { Interval = 1000, Enabled = true };
            accountTimer.Tick += accountTimer_Tick;

            Controls.Add(grids);
            Controls.Add(conditions);
            Controls.Add(settings);
            Controls.Add(statusStrip);
            ResumeLayout(false);
            PerformLayout();
        }

        private static FlowLayoutPanel flow(params Control[] controls)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            panel.Controls.AddRange(controls);
            return panel;
        }

        private static FlowLayoutPanel pair(string label, params Control[] controls)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 0, 0) });
            panel.Controls.AddRange(controls);
            return panel;
        }

        private static GroupBox box(string title, Control control)
        {
            var group = new GroupBox { Text = title, Dock = DockStyle.Fill };
            control.Dock = DockStyle.Fill;
            group.Controls.Add(control);
            return group;
        }

        private static CheckBox check(string text, bool value = false)
        {
            return new CheckBox { Text = text, AutoSize = true, Checked = value };
        }

        private static ComboBox combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        }

        private static NumericUpDown num(decimal min, decimal max, decimal value, decimal step = 1)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = value, Increment = step, ThousandsSeparator = true, Width = 90 };
        }

        private static NumericUpDown amount()
        {
            return num(0, 1000000000, 1000000, 100000);
        }

        private static DateTimePicker timePicker(int hour, int minute)
        {
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 70, Value = System.DateTime.Today.AddHours(hour).AddMinutes(minute) };
        }

        // Editable only 잔고_매도보류 and the 잔고_매도제외 check box.
        private static DataGridView grid(params string[] names)
        {
            var view = new DataGridView { AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            foreach (var name in names)
            {
                DataGridViewColumn column = name == "잔고_매도제외" ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                column.Name = name;
                column.HeaderText = name.Substring(name.IndexOf('_') + 1);
                column.ReadOnly = name != "잔고_매도보류" && name != "잔고_매도제외";
                view.Columns.Add(column);
            }
            return view;
        }
    }
}
