/*
 * Runs the form's trading core. It loads settings and saved orders from JSON files beside the
 * program and wires the broker events. After connecting, it fills in the account number, registers
 * order notices, requests the condition list and loads the account grids. Starting trading sends a
 * condition request for each listed condition whose name is picked in one of the ten combo boxes.
 * Real-time trade data refreshes the condition grid rows, and a one-second timer reloads the
 * account views whenever a flag asks for it; settings are written back when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyvoLio
{
    public partial class MainForm
    {
        /// <summary>
        /// Created once with the URLs from config. Connect must succeed before its socket methods
        /// are used.
        /// </summary>
        private KiwoomApi openApi;
        private HogaPrice hogaPrice = new HogaPrice();
        private ConfigModel configModel;
        private List<ItemInfo> buyItemList = new List<ItemInfo>();
        private bool isTrading;
        private bool isRequestAccount;
        private bool isAccount2;
        private int DAY_BUY_COUNT;
        private string _apiKeyValue;
        private string _secretKeyValue;
        private Image _imgGreen;
        private Image _imgRed;
        private string _updateNotice = "";

        public MainForm()
        {
            InitializeComponent();
            // A missing file gives defaults, but an existing file must hold valid JSON or
            // construction throws.
            configModel = File.Exists(dataPath("config")) ? JsonConvert.DeserializeObject<ConfigModel>(File.ReadAllText(dataPath("config"))) : new ConfigModel();
            // Shared order list, written back by saveOrder. requestAccount2 adds an entry for each
            // held code not yet in it.
            Common.orderList = File.Exists(dataPath("orders")) ? JsonConvert.DeserializeObject<List<OrderModel>>(File.ReadAllText(dataPath("orders"))) : new List<OrderModel>();
            _apiKeyValue = configModel.apiKey ?? "";
            _secretKeyValue = configModel.secretKey ?? "";

            openApi = new KiwoomApi(configModel.restUrl, configModel.wsUrl);
            openApi.OnReceiveConditionList += OnReceiveConditionList;
            openApi.OnReceiveConditionData += OnReceiveConditionData;
            openApi.OnReceiveRealCondition += OnReceiveRealCondition;
            openApi.OnReceiveOrderNotify += OnReceiveOrderNotify;
            openApi.OnReceiveRealData += OnReceiveRealData;
            // Raised on the socket's thread when the receive loop ends.
            openApi.OnDisconnected += (s, e) =>
            {
                Common.isLogin = false;
                updateConnectionStatus();
            };

            _imgGreen = solidImage(Color.LimeGreen);
            _imgRed = solidImage(Color.Red);
            updateConnectionStatus();
            // Connecting waits until the form is first shown.
            Shown += (s, e) => loginExchange();
            FormClosing += (s, e) => saveConfig();
        }

        // config.json, orders.json beside the program; profile N > 1 uses configN.json, ordersN.json.
        private static string dataPath(string name)
        {
            // For example, ProfileIndex 3 gives config3.json, while 0 or 1 gives config.json.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + (Constants.ProfileIndex > 1 ? Constants.ProfileIndex.ToString() : "") + ".json");
        }

        private static Image solidImage(Color color)
        {
            var image = new Bitmap(12, 12);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(color);
            }
            return image;
        }

        private ComboBox[] conditionComboBoxes()
        {
            // Seven buy combos come first, then three sell combos. saveConfig depends on this
            // order for indexes 0 to 9.
            return new[] { buyConditionComboBox, buyConditionComboBox2, buyConditionComboBox3, buyConditionComboBox4, buyConditionComboBox5, buyConditionComboBox6, buyConditionComboBox7, sellConditionComboBox, sellConditionComboBox2, sellConditionComboBox3 };
        }

        private void saveConfig()
        {
            var c = conditionComboBoxes().Select(o => o.Text).ToArray();
            configModel.buyConditionComboBox = c[0];
            configModel.buyConditionComboBox2 = c[1];
            configModel.buyConditionComboBox3 = c[2];
            configModel.buyConditionComboBox4 = c[3];
            configModel.buyConditionComboBox5 = c[4];
            configModel.buyConditionComboBox6 = c[5];
            configModel.buyConditionComboBox7 = c[6];
            configModel.sellConditionComboBox = c[7];
            configModel.sellConditionComboBox2 = c[8];
            configModel.sellConditionComboBox3 = c[9];
            // The whole config, including the keys and URLs loaded at start, is rewritten each
            // time.
            File.WriteAllText(dataPath("config"), JsonConvert.SerializeObject(configModel, Formatting.Indented));
        }

        private void saveOrder()
        {
            File.WriteAllText(dataPath("orders"), JsonConvert.SerializeObject(Common.orderList, Formatting.Indented));
        }

        private async void connectMango()
        {
            if (!await openApi.Connect(_apiKeyValue.Trim(), _secretKeyValue.Trim()))
            {
                CommonFunction.WriteMessage(messagTextBox, "키움 서버 접속에 실패하였습니다. " + openApi.LastMessage);
                Common.isLogin = false;
                updateConnectionStatus();
                return;
            }
            Common.isLogin = true;
            updateConnectionStatus();
            CommonFunction.WriteMessage(messagTextBox, "키움 서버에 접속하였습니다.");

            // ka00001 계좌번호조회
            var acnt = await openApi.Rest.Post("acnt", "ka00001", new JObject());
            accountLabel.Text = acnt["acctNo"]?.ToString() ?? "";
            // Order notices (00) for the account.
            openApi.SetRealReg(new[] { "" }, "00");
            // Condition names arrive later through OnReceiveConditionList.
            openApi.GetConditionList();
            // The three requests run concurrently, and each updates its own control when its reply
            // arrives.
            requestAccount();
            requestAccount2();
            requestAccount3();
        }

        private void startButton_Click(object sender, EventArgs e)
        {
            startCondition();
        }

        private void startCondition()
        {
            foreach (var conditionObject in Common.conditionObjectList)
            {
                if (hasCondition(conditionObject.조건식명))
                {
                    // Only conditions picked in a combo are requested; the rest of
                    // Common.conditionObjectList is skipped.
                    openApi.SendCondition(conditionObject.조건식번호);
                }
            }
            // isTrading becomes true once the requests are sent, not when their replies arrive.
            isTrading = true;
            CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
            CommonFunction.WriteMessage(messagTextBox, "조건검색 자동매매를 시작합니다.");
        }

        // Called off the UI thread too.
        private bool hasCondition(string name)
        {
            if (InvokeRequired)
            {
                // Re-enters on the UI thread through Invoke, which blocks until the combo texts
                // have been read.
                return (bool)Invoke(new Func<bool>(() => hasCondition(name)));
            }
            // Exact, case-sensitive match against each combo's text. An empty name matches any
            // combo with nothing selected.
            return conditionComboBoxes().Any(o => name.Equals(o.Text));
        }

        private void searchRealStock()
        {
            // Duplicate codes in the grid are registered only once.
            var codes = conditionItemDataGridView.Rows.Cast<DataGridViewRow>().Select(o => o.Cells["조건종목_종목코드"].Value.ToString()).Distinct().ToList();
            // With no rows, no REG message is sent.
            if (codes.Count > 0)
            {
                openApi.SetRealReg(codes, "0B");
            }
        }

        // 0B 주식체결
        private void OnReceiveRealData(object sender, JObject data)
        {
            // The event arrives on the socket's thread, so the grid work is handed to RunOnUI.
            RunOnUI(() =>
            {
                var code = KV.Code(data["item"]?.ToString());
                var values = data["values"];
                for (int i = 0; i < conditionItemDataGridView.RowCount; i++)
                {
                    // Every row holding the code is updated, so a code listed twice updates both
                    // rows.
                    if (code.Equals(conditionItemDataGridView["조건종목_종목코드", i].Value.ToString()))
                    {
                        conditionItemDataGridView["조건종목_현재가", i].Value = string.Format("{0:N0}", ParseSignedAbs(values["10"]?.ToString()));
                        conditionItemDataGridView["조건종목_전일대비", i].Value = string.Format("{0:N0}", ParseSignedInt(values["11"]?.ToString()));
                        // The rate is copied as sent, or "0" when absent.
                        conditionItemDataGridView["조건종목_등락률", i].Value = values["12"]?.ToString() ?? "0";
                        conditionItemDataGridView["조건종목_거래량", i].Value = string.Format("{0:N0}", ParseSignedAbs(values["13"]?.ToString()));
                        conditionItemDataGridView["조건종목_거래대금", i].Value = string.Format("{0:N0}", ParseSignedAbs(values["14"]?.ToString()));
                    }
                }
            });
        }

        private void insertAutoDataGridView(string 구분, string code, string name, int price, int qty)
        {
            // Inserted at index 0 so the newest order is at the top.
            autoDataGridView.Rows.Insert(0, 구분, code, name, string.Format("{0:N0}", price), string.Format("{0:N0}", qty), DateTime.Now.ToString("HH:mm:ss"));
            autoDataGridView.ClearSelection();
        }

        private void removeBuyItemList(string code, string name)
        {
            // Removes every entry with the code.
            buyItemList.RemoveAll(o => o.itemCode == code);
        }

        private void sellStock(string code, int price, int qty, string label)
        {
            var name = openApi.GetMasterCodeName(code);
            // Market sell: order type 2, price 0 and hogaGb "03". The price argument only labels
            // the log row.
            var result = openApi.SendOrder("주식주문", accountLabel.Text, 2, code, qty, 0, "03", "");
            // A result of 0 means the broker accepted the order, not that it was filled.
            if (result == 0)
            {
                insertAutoDataGridView(label, code, name, price, qty);
            }
            else
            {
                CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                CommonFunction.WriteMessage(messagTextBox, "자동주문 매도주문이 실패하였습니다.");
                CommonFunction.WriteMessage(messagTextBox, "[자동주문 매도요청 실패][" + code + "][" + name + "][" + result + "]");
            }
        }

        private void accountTimer_Tick(object sender, EventArgs e)
        {
            if (isRequestAccount || isAccount2)
            {
                // Both flags are cleared before the requests start, so a flag set while they run
                // triggers another refresh on a later tick.
                isRequestAccount = false;
                isAccount2 = false;
                requestAccount();
                requestAccount2();
                requestAccount3();
            }
        }

        // kt00001 예수금상세현황: 1회 금액 = 주문가능금액 / 최대종목수
        private async void requestAccount()
        {
            var res = await openApi.Rest.Post("acnt", "kt00001", new JObject { ["qry_tp"] = "3" });
            // Whole-number split: an ord_alow_amt of 5,000,005 with 10 as the maximum count gives
            // 500,000. The box's minimum of 1 keeps the divisor non-zero.
            onceAmountLabel.Text = string.Format("{0:N0}", ToLong(res["ord_alow_amt"]) / (long)totalCountNumericUpDown.Value);
        }

        // kt00018 계좌평가잔고내역: a code already listed keeps its 매도보류 and 매도제외.
        private async void requestAccount2()
        {
            var res = await openApi.Rest.Post("acnt", "kt00018", new JObject { ["qry_tp"] = "1", ["dmst_stex_tp"] = "KRX" });
            // Held values are read before the grid is cleared. A code repeated in the grid makes
            // ToDictionary throw.
            var kept = stockDataGridView.Rows.Cast<DataGridViewRow>().ToDictionary(o => o.Cells["잔고_종목코드"].Value.ToString());
            var rows = new List<object[]>();
            foreach (var item in res["acnt_evlt_remn_indv_tot"] as JArray ?? new JArray())
            {
                var code = KV.Code(item["stk_cd"]?.ToString());
                var orderModel = Common.orderList.Find(o => o.종목코드.Equals(code));
                if (orderModel == null)
                {
                    orderModel = new OrderModel { 종목코드 = code, 구분 = "", 트레이딩뷰매수횟수 = "0" };
                    // New codes start with an empty 구분 and a count of "0". The list is not written
                    // to disk here.
                    Common.orderList.Add(orderModel);
                }
                kept.TryGetValue(code, out var row);
                // Codes not listed before get "-" for 매도보류 and an unchecked 매도제외.
                rows.Add(new object[] { code, string.Format("{0:N0}", ToLong(item["trde_able_qty"])), string.Format("{0:N0}", ToLong(item["pur_amt"])),
                    row?.Cells["잔고_매도보류"].Value ?? "-", row?.Cells["잔고_매도제외"].Value ?? false, orderModel.트레이딩뷰매수횟수 });
            }
            // The grid is cleared only after all rows are built, so it is replaced in one step.
            stockDataGridView.Rows.Clear();
            rows.ForEach(o => stockDataGridView.Rows.Add(o));
            stockDataGridView.ClearSelection();
        }

        // ka10075 미체결요청
        private async void requestAccount3()
        {
            var res = await openApi.Rest.Post("acnt", "ka10075", new JObject { ["all_stk_tp"] = "0", ["trde_tp"] = "0", ["stk_cd"] = "", ["stex_tp"] = "0" });
            // Rebuilt from scratch on each call, and only the code is shown.
            outstandingDataGridView.Rows.Clear();
            foreach (var item in res["oso"] as JArray ?? new JArray())
            {
                outstandingDataGridView.Rows.Add(KV.Code(item["stk_cd"]?.ToString()));
            }
        }
    }
}
