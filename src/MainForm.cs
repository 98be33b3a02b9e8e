/*
 * Drives the form's side of a brokerage session: it checks the entered keys before connecting,
 * shows the connection state, and reacts to condition-search and order events. A condition list
 * fills seven buy and three sell combo boxes and the shared Common.conditionObjectList, which
 * later events use to turn a condition sequence into its name. Snapshot results and real-time
 * entries are written into conditionItemDataGridView. A real-time entry on a selected buy
 * condition can place a buy through openApi.SendOrder, and an entry on a selected sell condition
 * can sell held stock through sellStock. Order notices keep buyItemList current, which the buy
 * path reads to refuse repeat buys, and they trigger balance refreshes; handlers move their work
 * onto the UI thread because they touch controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyvoLio.Models.Auth;
using CyvoLio.Models.Kiwoom.Event.Order;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyvoLio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Checks that both keys are filled in, then logs a banner and hands off to connectMango.
        /// On a missing key it warns, clears autoStartCheckBox so auto-start does not go ahead, and
        /// returns without connecting.
        /// </summary>
        private async void loginExchange()
        {
            // Trimming first means a key made only of spaces counts as empty.
            string apiKey = _apiKeyValue.Trim();
            string secretKey = _secretKeyValue.Trim();
            if (string.IsNullOrEmpty(apiKey) == true)
            {

                // BeginInvoke queues the warning and does not wait for it, so the check box is
                // cleared and the method returns before the box is shown.
                this.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this, "키움증권 'API KEY'를 입력 하셔야 합니다.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
                autoStartCheckBox.Checked = false;
                return;
            }
            if (string.IsNullOrEmpty(secretKey) == true)
            {

                this.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this, "키움증권 'SECRET KEY'를 입력 하셔야 합니다.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
                autoStartCheckBox.Checked = false;
                return;
            }
            CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
            CommonFunction.WriteMessage(messagTextBox, "pelnevex 서버에 접속중입니다.");

            connectMango();
            return;
        }
        /// <summary>
        /// Sets the status label's icon and text from Common.isLogin and rebuilds the window title.
        /// It can be called from any thread.
        /// </summary>
        private void updateConnectionStatus()
        {
            // A call from another thread re-enters this method on the UI thread through a blocking
            // Invoke and then returns, so the control updates below only ever run on the UI
            // thread.
            if (InvokeRequired)
            {
                Invoke(new Action(updateConnectionStatus));
                return;
            }
            // Only profiles numbered above 1 get a suffix. For example, ProfileIndex 2 gives " [계정
            // 2]", while 1 or less gives an empty prefix.
            var profilePrefix = Constants.ProfileIndex > 1 ? $" [계정 {Constants.ProfileIndex}]" : "";
            // Both branches build the same title; only the icon and the label text depend on the
            // login state.
            if (Common.isLogin)
            {
                connectionStatusLabel.Image = _imgGreen;
                connectionStatusLabel.Text = "키움 연결됨";
                this.Text = Constants.PROGRAM_ALIAS + profilePrefix + _updateNotice;
            }
            else
            {
                connectionStatusLabel.Image = _imgRed;
                connectionStatusLabel.Text = "키움 미연결";
                this.Text = Constants.PROGRAM_ALIAS + profilePrefix + _updateNotice;
            }
        }
        /// <summary>
        /// Handles a one-time condition search result. For each item in the "data" array it adds a
        /// row to the top of conditionItemDataGridView, but only when the condition is one of the
        /// selected buy conditions. It then calls searchRealStock.
        /// </summary>
        public void OnReceiveConditionData(object sender, JObject data)
        {
            RunOnUI(() =>
            {
                // If "data" is missing or is not an array, this is null and no rows are added, but
                // searchRealStock still runs.
                var conditionData = data["data"] as JArray;

                var strConditionIndex = data["seq"]?.ToString()?.Trim() ?? "";
                var strConditionName = "";
                // Maps the sequence number to a name through the list filled by
                // OnReceiveConditionList. If no entry matches, the name stays empty, and the check
                // below then matches any buy combo that is left on its blank entry.
                var conditonObject = Common.conditionObjectList.Find(o => o.조건식번호 == strConditionIndex);
                if (conditonObject != null)
                {
                    strConditionName = conditonObject.조건식명;
                }
                if (conditionData != null)
                {
                    for (int i = 0; i < conditionData.Count; i++)
                    {
                        // Rows are added only when the condition's name equals the text of one of
                        // the seven buy combo boxes. Otherwise the loop runs without adding
                        // anything.
                        if (strConditionName.Equals(buyConditionComboBox.Text) || strConditionName.Equals(buyConditionComboBox2.Text) || strConditionName.Equals(buyConditionComboBox3.Text) || strConditionName.Equals(buyConditionComboBox4.Text) || strConditionName.Equals(buyConditionComboBox5.Text) || strConditionName.Equals(buyConditionComboBox6.Text) || strConditionName.Equals(buyConditionComboBox7.Text))
                        {
                            var item = conditionData[i] as JObject;
                            if (item == null) continue;

                            // Each field is read from its numeric key in the item. A missing name
                            // becomes an empty string.
                            var itemCode = KV.Code(item["9001"]?.ToString());
                            var itemName = item["302"]?.ToString() ?? "";
                            // Empty fields become "0" before parsing. The price's sign only marks
                            // a fall, so it is dropped.
                            var currentPrice = Math.Abs(long.Parse(string.IsNullOrEmpty(item["10"]?.ToString()) ? "0" : item["10"].ToString()));
                            // The rate is kept as text here and parsed only when it is formatted
                            // below.
                            var changeRate = item["12"]?.ToString() ?? "0";
                            var changeValue = int.Parse(string.IsNullOrEmpty(item["11"]?.ToString()) ? "0" : item["11"].ToString());
                            var volume = int.Parse(string.IsNullOrEmpty(item["13"]?.ToString()) ? "0" : item["13"].ToString());
                            Console.WriteLine("[MainForm] CNSRREQ(data) #" + i + " 종목코드=" + itemCode + " 종목명=" + itemName + " 현재가=" + currentPrice);

                            // Inserting at index 0 keeps the newest rows on top. The entry count
                            // is set to "0" for these snapshot rows, while rows created by
                            // real-time entries start at "1".
                            conditionItemDataGridView.Rows.Insert(0);
                            conditionItemDataGridView["조건종목_구분", 0].Value = "포착";
                            conditionItemDataGridView["조건종목_종목코드", 0].Value = itemCode.Trim();
                            conditionItemDataGridView["조건종목_종목명", 0].Value = itemName.Trim();
                            conditionItemDataGridView["조건종목_현재가", 0].Value = string.Format("{0:N0}", currentPrice);
                            // The rate is shown with two decimals, so "3.456" is shown as "3.46".
                            // Text that does not parse is shown as "0.00".
                            conditionItemDataGridView["조건종목_등락률", 0].Value = string.Format("{0:F2}", decimal.TryParse(changeRate, out var rate) ? rate : 0m);
                            conditionItemDataGridView["조건종목_전일대비", 0].Value = string.Format("{0:N0}", changeValue);
                            conditionItemDataGridView["조건종목_거래량", 0].Value = string.Format("{0:N0}", volume);
                            conditionItemDataGridView["조건종목_거래대금", 0].Value = "0";
                            conditionItemDataGridView["조건종목_조건식", 0].Value = strConditionName;
                            conditionItemDataGridView["조건종목_시간", 0].Value = DateTime.Now.ToString("HH:mm:ss");
                            conditionItemDataGridView["조건종목_매수", 0].Value = "매수";
                            conditionItemDataGridView["조건종목_편입횟수", 0].Value = "0";
                        }
                    }
                }
                // Runs after every snapshot, whether or not any row was added.
                searchRealStock();


            });
        }

        /// <summary>
        /// Handles order and fill notices for the account shown in accountLabel. A full fill is
        /// logged, the stock's buy-list entry is updated and the three account requests are sent.
        /// Acceptance sets isRequestAccount, and a "확인" status may drop the code from buyItemList.
        /// </summary>
        public void OnReceiveOrderNotify(object sender, WsOrderNotifyData data)
        {
            RunOnUI(() =>
            {
                // Notices for other accounts, or with a Gubun other than "0", are ignored.
                if (data.AccNo.Equals(accountLabel.Text) && data.Gubun.Equals("0"))
                {
                    var stockCode = data.StockCode;
                    var stockName = data.StockName;
                    var gubun = data.BuySellType;
                    string strGubun = "";
                    var orderStatus = data.OrderStatus;
                    var orderQty = data.OrderQty;
                    var fillQty = data.FillQty;
                    var fillPrice = data.FillPrice;
                    if (string.IsNullOrEmpty(fillPrice)) fillPrice = "0";
                    // ToInt turns a fill price such as "12,300" into 12300 and turns unparsable
                    // text into 0.
                    int iFillPrice = ToInt(fillPrice);

                    // A side code of "1" is labelled 매도 and "2" is labelled 매수. Any other code
                    // leaves the label empty, so the log entry reads only "체결".
                    if ("1".Equals(gubun))
                    {
                        strGubun = "매도";
                    }
                    else if ("2".Equals(gubun))
                    {
                        strGubun = "매수";
                    }

                    // 체결
                    if (fillQty.Length > 0)
                    {
                        // Only a fill whose quantity text equals the order quantity text is acted
                        // on, for example "10" and "10". A partial fill such as "4" of "10"
                        // changes nothing here.
                        if (fillQty.Equals(orderQty))
                        {
                            insertAutoDataGridView(strGubun + "체결", stockCode, stockName, iFillPrice, ToInt(fillQty));
                            // Removing and then re-adding keeps at most this one entry for the
                            // code. When reBuyCheckBox is checked, the code therefore stays in
                            // buyItemList, and ProcessRealConditionUi refuses new buys for codes
                            // found in that list.
                            removeBuyItemList(stockCode, stockName);
                            if (reBuyCheckBox.Checked)
                            {
                                var itemInfo = new ItemInfo(stockCode, stockName);
                                buyItemList.Add(itemInfo);

                            }
                            // Refreshes the account views after every full fill.
                            requestAccount();
                            requestAccount2();
                            requestAccount3();
                        }
                    }
                    else
                    {
                        //접수
                        if ("접수".Equals(orderStatus))
                        {
                            // Marks acceptance only. The flag is read elsewhere in the form.
                            isRequestAccount = true;
                        }

                        if ("확인".Equals(orderStatus))
                        {
                            // With reBuyCheckBox unchecked, a confirmed order removes the code
                            // from buyItemList, so the buy check no longer blocks it.
                            if (reBuyCheckBox.Checked == false)
                            {
                                removeBuyItemList(stockCode, stockName);
                            }
                        }
                    }


                }
            });
        }

        /// <summary>
        /// Fills the ten condition combo boxes and Common.conditionObjectList from the server's
        /// list and restores each box's saved choice from configModel. If auto-start is on, it
        /// schedules startCondition.
        /// </summary>
        public void OnReceiveConditionList(object sender, List<WsConditionItem> items)
        {
            RunOnUI(() =>
            {
                Console.WriteLine("-------------------------------------------");
                Console.WriteLine("[OnReceiveConditionList] items=" + items.Count);
                CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                // With no conditions, every box gets just a blank entry. A single test condition
                // is then registered and offered only in the first buy box.
                if (items.Count == 0)
                {
                    CommonFunction.WriteMessage(messagTextBox, "조건식 없음 — 조건검색 없이 동작합니다.");
                    var none = new[] { buyConditionComboBox, buyConditionComboBox2, buyConditionComboBox3, buyConditionComboBox4, buyConditionComboBox5, buyConditionComboBox6, buyConditionComboBox7, sellConditionComboBox, sellConditionComboBox2, sellConditionComboBox3 };
                    foreach (var combo in none)
                    {
                        combo.Items.Clear();
                        combo.Items.Add("");
                    }
                    // The test entry's sequence "014" is added to the lookup list, so events
                    // carrying that sequence resolve to the test name.
                    var testSeq = "014";
                    var testName = Constants.PROGRAM_ALIAS + "_테스트";
                    Common.conditionObjectList.Add(new ConditonObject(testSeq, testName));
                    buyConditionComboBox.Items.Add(testName);
                    if (autoStartCheckBox.Checked)
                    {
                        // Task.Delay continues on a pool thread, so BeginInvoke brings
                        // startCondition back to the UI thread about one second later.
                        Task.Delay(1000).ContinueWith(_ => this.BeginInvoke(new Action(() => { startCondition(); })));
                        return;
                    }
                    return;
                }
                // Clears every box before refilling it, so a second list replaces the first
                // instead of being appended to it.
                CommonFunction.WriteMessage(messagTextBox, "조건식을 가져왔습니다. (" + items.Count + "개)");
                buyConditionComboBox.Items.Clear();
                buyConditionComboBox2.Items.Clear();
                buyConditionComboBox3.Items.Clear();
                buyConditionComboBox4.Items.Clear();
                buyConditionComboBox5.Items.Clear();
                buyConditionComboBox6.Items.Clear();
                buyConditionComboBox7.Items.Clear();

                sellConditionComboBox.Items.Clear();
                sellConditionComboBox2.Items.Clear();
                sellConditionComboBox3.Items.Clear();

                // The blank entry takes index 0 in every box. Condition i therefore sits at index
                // i + 1, which the SelectedIndex assignments below rely on.
                buyConditionComboBox.Items.Add("");
                buyConditionComboBox2.Items.Add("");
                buyConditionComboBox3.Items.Add("");
                buyConditionComboBox4.Items.Add("");
                buyConditionComboBox5.Items.Add("");
                buyConditionComboBox6.Items.Add("");
                buyConditionComboBox7.Items.Add("");
                sellConditionComboBox.Items.Add("");
                sellConditionComboBox2.Items.Add("");
                sellConditionComboBox3.Items.Add("");
                // The lookup list is rebuilt from scratch so that it matches the boxes exactly.
                Common.conditionObjectList.Clear();


                for (int i = 0; i < items.Count; i++)
                {
                    var conditionIdx = items[i].Seq;
                    var conditionName = items[i].Name;
                    Common.conditionObjectList.Add(new ConditonObject(conditionIdx, conditionName));

                    buyConditionComboBox.Items.Add(conditionName);
                    buyConditionComboBox2.Items.Add(conditionName);
                    buyConditionComboBox3.Items.Add(conditionName);
                    buyConditionComboBox4.Items.Add(conditionName);
                    buyConditionComboBox5.Items.Add(conditionName);
                    buyConditionComboBox6.Items.Add(conditionName);
                    buyConditionComboBox7.Items.Add(conditionName);
                    sellConditionComboBox.Items.Add(conditionName);
                    sellConditionComboBox2.Items.Add(conditionName);
                    sellConditionComboBox3.Items.Add(conditionName);

                    // Each box reselects the name saved in configModel. If the same name came
                    // twice in the list, the later index wins. A saved name that no longer exists
                    // leaves that box with no selection.
                    if (conditionName.Equals(configModel.buyConditionComboBox))
                    {
                        buyConditionComboBox.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.buyConditionComboBox2))
                    {
                        buyConditionComboBox2.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.buyConditionComboBox3))
                    {
                        buyConditionComboBox3.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.buyConditionComboBox4))
                    {
                        buyConditionComboBox4.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.buyConditionComboBox5))
                    {
                        buyConditionComboBox5.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.buyConditionComboBox6))
                    {
                        buyConditionComboBox6.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.buyConditionComboBox7))
                    {
                        buyConditionComboBox7.SelectedIndex = i + 1;
                    }

                    if (conditionName.Equals(configModel.sellConditionComboBox))
                    {
                        sellConditionComboBox.SelectedIndex = i + 1;
                    }

                    if (conditionName.Equals(configModel.sellConditionComboBox2))
                    {
                        sellConditionComboBox2.SelectedIndex = i + 1;
                    }
                    if (conditionName.Equals(configModel.sellConditionComboBox3))
                    {
                        sellConditionComboBox3.SelectedIndex = i + 1;
                    }
                }
                // Auto-start runs only after every box has been filled and restored.
                if (autoStartCheckBox.Checked)
                {
                    Task.Delay(1000).ContinueWith(_ => this.BeginInvoke(new Action(() => { startCondition(); })));
                    return;
                }
            });
        }

        /// <summary>
        /// Starts the async processing and discards the task, so this handler returns at once and
        /// the real-time event source is not blocked by the price request.
        /// </summary>
        private void OnReceiveRealCondition(object sender, WsRealConditionData data)
        {
            _ = ProcessRealConditionAsync(data);
        }

        /// <summary>
        /// Removes surrounding spaces, leading signs and commas, so "-12,345" becomes 12345. Empty
        /// input, non-numeric text or a value too large for long gives 0.
        /// </summary>
        private static long ParseSignedAbs(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (!long.TryParse(s.Trim().TrimStart('+', '-').Replace(",", ""), out var v)) return 0;
            return v;
        }

        /// <summary>
        /// Keeps the sign and removes only commas, so "-1,200" becomes -1200. Empty or unparsable
        /// text gives 0.
        /// </summary>
        private static int ParseSignedInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (!int.TryParse(s.Trim().Replace(",", ""), out var v)) return 0;
            return v;
        }

        /// <summary>
        /// Resolves the condition, fetches a price snapshot for the stock, and then runs
        /// ProcessRealConditionUi on the UI thread with the parsed values.
        /// </summary>
        private async Task ProcessRealConditionAsync(WsRealConditionData data)
        {
            var strConditionIndex = data.CondSeq;
            var conditionObject = Common.conditionObjectList.Find(o => o.조건식번호 == strConditionIndex);
            // Events for a sequence that is not in the lookup list are dropped before any request
            // is made.
            if (conditionObject == null) return;

            var strConditionName = conditionObject.조건식명;
            // Events also end here when hasCondition rejects the name.
            if (!hasCondition(strConditionName)) return;

            var 종목코드 = data.StockCode;
            var 종목명 = openApi.GetMasterCodeName(종목코드);

            var 현재가 = 0;
            var 등락률 = "0";
            var 전일대비 = 0;
            var 거래량 = 0;

            // If the request or parsing throws, the error is only logged and the numbers stay at 0
            // and "0". The event is still handled, but a price of 0 stops the buy branch from
            // ordering.
            try
            {
                var prc = await openApi.Rest.GetStockBasicInfo(종목코드);
                // Signs are removed from the price and the volume, so "-63,000" becomes 63000, but
                // 전일대비 keeps its sign.
                현재가 = (int)ParseSignedAbs(prc["cur_prc"]?.ToString());
                등락률 = prc["flu_rt"]?.ToString()?.Trim() ?? "0";
                전일대비 = ParseSignedInt(prc["pred_pre"]?.ToString());
                거래량 = (int)ParseSignedAbs(prc["trde_qty"]?.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ProcessRealCondition] GetStockBasicInfo 오류: " + ex.Message);
            }

            // The code after the await may run off the UI thread, so the grid work is queued back
            // to it when needed.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    ProcessRealConditionUi(data, conditionObject, strConditionName, 종목코드, 종목명, 현재가, 등락률, 전일대비, 거래량);
                }));
                return;
            }

            ProcessRealConditionUi(data, conditionObject, strConditionName, 종목코드, 종목명, 현재가, 등락률, 전일대비, 거래량);
        }

        /// <summary>
        /// Applies one real-time entry or exit. It records the item and updates the condition grid,
        /// and for a selected buy condition it may send a buy order. For a selected sell condition
        /// it may sell held shares. Every call ends by setting isAccount2 and calling
        /// searchRealStock.
        /// </summary>
        private void ProcessRealConditionUi(WsRealConditionData data, ConditonObject conditionObject,
            string strConditionName, string 종목코드, string 종목명, int 현재가, string 등락률, int 전일대비, int 거래량)
        {
            // Every event appends here, whether it is an entry or an exit. An exit on a buy
            // condition later removes every item with this code, including the one just added.
            conditionObject.itemObjetList.Add(new ItemObject(종목코드, 종목명, 현재가, 등락률, 전일대비, 거래량));

            var isBuy = true;
            var strAction = "";

            // Only "I" and "D" set the row label. Any other type leaves strAction empty and
            // matches neither branch below.
            if ("I".Equals(data.EntType))
            {
                strAction = "편입";
            }
            else if ("D".Equals(data.EntType))
            {
                strAction = "이탈";
            }

            // This block runs only when the condition is selected in one of the seven buy combo
            // boxes.
            if (strConditionName.Equals(buyConditionComboBox.Text) || strConditionName.Equals(buyConditionComboBox2.Text) || strConditionName.Equals(buyConditionComboBox3.Text) || strConditionName.Equals(buyConditionComboBox4.Text) || strConditionName.Equals(buyConditionComboBox5.Text) || strConditionName.Equals(buyConditionComboBox6.Text) || strConditionName.Equals(buyConditionComboBox7.Text))
            {
                if (data.EntType.Equals("I"))
                {
                    CommonFunction.WriteMessage(messagTextBox, "[매수조건식 종목편입][" + strConditionName + "][" + 종목코드 + "][" + 종목명 + "]");
                    var isNewItem = true;
                    var rowIndex = 0;

                    // Looks for an existing row with this code. isNewItem stays true only
                    // when the code is not yet listed, and in that case a new row is added.
                    // Otherwise the existing row's entry count goes up.
                    for (var i = 0; i < conditionItemDataGridView.RowCount; i++)
                    {
                        // Matching is by exact code text. A cell with a null value would throw
                        // here.
                        if (종목코드.Equals(conditionItemDataGridView["조건종목_종목코드", i].Value.ToString()))
                        {
                            rowIndex = i;
                            isNewItem = false;
                            break;
                        }
                    }

                    if (isNewItem)
                    {
                        // A new row starts with an entry count of "1" and a yellow label.
                        conditionItemDataGridView.Rows.Insert(0);
                        conditionItemDataGridView["조건종목_구분", 0].Value = strAction;
                        conditionItemDataGridView["조건종목_종목코드", 0].Value = 종목코드;
                        conditionItemDataGridView["조건종목_종목명", 0].Value = 종목명;
                        conditionItemDataGridView["조건종목_현재가", 0].Value = string.Format("{0:N0}", 현재가);
                        conditionItemDataGridView["조건종목_등락률", 0].Value = string.Format("{0:F2}", decimal.TryParse(등락률, out var rate) ? rate : 0m);
                        conditionItemDataGridView["조건종목_전일대비", 0].Value = string.Format("{0:N0}", 전일대비);
                        conditionItemDataGridView["조건종목_거래량", 0].Value = string.Format("{0:N0}", 거래량);
                        conditionItemDataGridView["조건종목_거래대금", 0].Value = "0";
                        conditionItemDataGridView["조건종목_조건식", 0].Value = strConditionName;
                        conditionItemDataGridView["조건종목_구분", 0].Style.BackColor = Color.Yellow;
                        conditionItemDataGridView["조건종목_시간", 0].Value = DateTime.Now.ToString("HH:mm:ss");
                        conditionItemDataGridView["조건종목_매수", 0].Value = "매수";
                        conditionItemDataGridView["조건종목_편입횟수", 0].Value = "1";
                        conditionItemDataGridView.ClearSelection();
                    }
                    else
                    {
                        // Reads the count back from the cell and removes any commas first. It then
                        // stores the incremented value, so "1" becomes 2.
                        var totalChangeCnt = int.Parse(conditionItemDataGridView["조건종목_편입횟수", rowIndex].Value.ToString().Replace(",", ""));
                        conditionItemDataGridView["조건종목_편입횟수", rowIndex].Value = ++totalChangeCnt;
                        conditionItemDataGridView["조건종목_구분", rowIndex].Value = "편입";
                        conditionItemDataGridView["조건종목_조건식", rowIndex].Value = strConditionName;
                        conditionItemDataGridView["조건종목_구분", rowIndex].Style.BackColor = Color.Yellow;
                    }

                    Console.WriteLine("조건식 자동매수 ===" + isTrading);
                    Console.WriteLine("조건식 자동매수 ===" + autoBuyCheckBox.Checked);
                    // No order is considered unless trading is active and automatic buying is
                    // checked.
                    if (isTrading && autoBuyCheckBox.Checked)
                    {
                        var isTradingviewBuy = false;
                        var totalTradingviewBuyCount = 0;
                        int orderCount = 0;
                        var 다분할매수금액 = 0;

                        // Start, end and now are compared as HHmm numbers, with both ends
                        // included. For example, a window of 0905 to 1520 allows 1030. If the
                        // start is later than the end, no time qualifies.
                        var startHour = buyTimePicker1.Value.ToString("HH") + buyTimePicker1.Value.ToString("mm");
                        var endHour = buyTimePicker2.Value.ToString("HH") + buyTimePicker2.Value.ToString("mm");
                        var curHour = DateTime.Now.ToString("HHmm");
                        var isBuyTime = false;
                        if (int.Parse(startHour) <= int.Parse(curHour) && int.Parse(curHour) <= int.Parse(endHour))
                        {
                            isBuyTime = true;
                        }

                        if (!isBuyTime)
                        {
                            CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                            CommonFunction.WriteMessage(messagTextBox, "매수포착 하였으나 매수설정 시간이 아닙니다.");
                            CommonFunction.WriteMessage(messagTextBox, "[자동 매수포착][" + 종목코드 + "][" + 종목명 + "]");
                        }
                        else
                        {
                            // In the tradingview mode, only a stock already held can be bought
                            // again. This mode skips the holding, pending-order and buy-list
                            // checks of the other branch.
                            if (tradingviewCheckBox.Checked)
                            {
                                for (var i = 0; i < stockDataGridView.RowCount; i++)
                                {
                                    if (종목코드.Equals(stockDataGridView["잔고_종목코드", i].Value.ToString()))
                                    {
                                        // Parses 매입금액 after removing commas. A missing or
                                        // non-numeric cell would throw.
                                        decimal 매입금액 = decimal.Parse(stockDataGridView["잔고_매입금액", i].Value.ToString().Replace(",", ""));
                                        totalTradingviewBuyCount = ToInt(stockDataGridView["잔고_트레이딩뷰매수횟수", i].Value);
                                        orderCount = (int)tradingviewCountNumericUpDown.Value;
                                        if (tradingviewRadioButton1.Checked)
                                        {
                                            // With tradingviewRadioButton1 checked, the amount is
                                            // a percentage of 매입금액. For example, 2,000,000 at 10
                                            // percent gives 200,000. Otherwise
                                            // tradingviewCountNumericUpDown's value is used as the
                                            // amount.
                                            orderCount = (int)(매입금액 * ((int)tradingviewPercentNumericUpDown.Value * 0.01m));
                                        }

                                        var maxAmount = tradingviewMaxNumericUpDown.Value;
                                        var maxOrderCnt = (int)tradingviewMaxCountNumericUpDown.Value;
                                        // When the cap is checked and 매입금액 is above
                                        // tradingviewMaxNumericUpDown, the buy is refused and the
                                        // search stops.
                                        if (tradingviewMaxCheckBox.Checked == true && 매입금액 > maxAmount)
                                        {
                                            CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                                            CommonFunction.WriteMessage(messagTextBox, "[조건식 주문]조건식 분할매수 최대한도를 초과 하였습니다.");
                                            CommonFunction.WriteMessage(messagTextBox, "[종목명]" + 종목명);
                                            isBuy = false;
                                            isTradingviewBuy = false;
                                            break;
                                        }

                                        // When the count cap is checked, a stock that has reached
                                        // the limit is refused. For example, 3 buys against a
                                        // maximum of 3 is refused.
                                        if (tradingviewMaxCountCheckBox.Checked == true && totalTradingviewBuyCount >= maxOrderCnt)
                                        {
                                            CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                                            CommonFunction.WriteMessage(messagTextBox, "[조건식 주문]조건식 분할매수 최대횟수를 초과 하였습니다.");
                                            CommonFunction.WriteMessage(messagTextBox, "[종목명]" + 종목명);
                                            isBuy = false;
                                            isTradingviewBuy = false;
                                            break;
                                        }

                                        // This count is written back to the grid and to orderList
                                        // only after the order succeeds.
                                        totalTradingviewBuyCount++;
                                        isTradingviewBuy = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Outside the tradingview mode, a stock that is already held or
                                // has an outstanding order is not bought.
                                for (int i = 0; i < stockDataGridView.RowCount; i++)
                                {
                                    if (종목코드.Equals(stockDataGridView["잔고_종목코드", i].Value.ToString()))
                                    {
                                        isBuy = false;
                                        break;
                                    }
                                }

                                for (int i = 0; i < outstandingDataGridView.RowCount; i++)
                                {
                                    if (종목코드.Equals(outstandingDataGridView["미체결_종목코드", i].Value.ToString()))
                                    {
                                        isBuy = false;
                                        break;
                                    }
                                }

                                // When reBuyCheckBox is checked, a code that is still in
                                // buyItemList is also refused.
                                if (reBuyCheckBox.Checked)
                                {
                                    for (var i = 0; i < buyItemList.Count; i++)
                                    {
                                        var item = buyItemList[i];
                                        if (종목코드.Equals(item.itemCode))
                                        {
                                            isBuy = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Limits how many stocks are held. With a limit of 5 and 5 balance
                            // rows, no new buy is allowed. A tradingview add-on to a stock already
                            // held is exempt from this limit.
                            var totalCnt = (int)totalCountNumericUpDown.Value;
                            var stCnt = stockDataGridView.RowCount;

                            if (!isTradingviewBuy && stCnt >= totalCnt)
                            {
                                isBuy = false;
                            }

                            // The same message covers every refusal above, including the holding
                            // limit.
                            if (isBuy == false)
                            {
                                CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                                CommonFunction.WriteMessage(messagTextBox, "매수포착 하였으나 이미 매수하거나 포착된 종목 입니다.");
                                CommonFunction.WriteMessage(messagTextBox, "[자동 매수포착][주문 안함][" + 종목코드 + "][" + 종목명 + "]");
                            }
                            else
                            {
                                var account = accountLabel.Text;
                                // The first two characters of the option text decide how the price
                                // is sent below. Option text shorter than two characters would
                                // throw.
                                var callOption = optionBuyComboBox.Text.Substring(0, 2);
                                // The amount is taken from the first source that applies: the
                                // tradingview amount, then the fixed amount in onceAmountLabel,
                                // then the amount paired with the first buy combo whose text
                                // matches this condition.
                                if (isTradingviewBuy)
                                {
                                    다분할매수금액 = orderCount;
                                }
                                else if (useOnecAmoutCheckBox.Checked)
                                {
                                    다분할매수금액 = ToInt(onceAmountLabel.Text);
                                }
                                else
                                {
                                    if (conditionObject.조건식명.Equals(buyConditionComboBox.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown.Value;
                                    }
                                    else if (conditionObject.조건식명.Equals(buyConditionComboBox2.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown2.Value;
                                    }
                                    else if (conditionObject.조건식명.Equals(buyConditionComboBox3.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown3.Value;
                                    }
                                    else if (conditionObject.조건식명.Equals(buyConditionComboBox4.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown4.Value;
                                    }
                                    else if (conditionObject.조건식명.Equals(buyConditionComboBox5.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown5.Value;
                                    }
                                    else if (conditionObject.조건식명.Equals(buyConditionComboBox6.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown6.Value;
                                    }
                                    else if (conditionObject.조건식명.Equals(buyConditionComboBox7.Text))
                                    {
                                        다분할매수금액 = (int)buyCondAmountNumericUpDown7.Value;
                                    }
                                }

                                // A zero amount or a zero price, such as after a failed price
                                // request, sends no order.
                                if (다분할매수금액 > 0 && 현재가 != 0)
                                {
                                    int quantity = 0;
                                    if (oneBuyCheckBox.Checked)
                                    {
                                        quantity = 1;
                                    }
                                    else
                                    {
                                        // Integer division rounds down. For example, 1,000,000 /
                                        // 63,000 gives 15 shares, and an amount below the price
                                        // gives 0, so no order is sent.
                                        quantity = 다분할매수금액 / 현재가;
                                    }

                                    if (quantity > 0)
                                    {
                                        // For option "03" the order price is sent as 0. For "00"
                                        // the price is recalculated by getHogaPrice using
                                        // buyHogaNumericUpDown's value. Any other option keeps the
                                        // fetched price.
                                        if ("03".Equals(callOption))
                                        {
                                            현재가 = 0;
                                        }
                                        else if ("00".Equals(callOption))
                                        {
                                            현재가 = hogaPrice.getHogaPrice(현재가, (int)buyHogaNumericUpDown.Value, 종목코드);
                                        }

                                        // A result of 0 is treated as accepted. Any other value is
                                        // logged as a failure together with the returned code.
                                        var result = openApi.SendOrder("주식주문", account, 1, 종목코드, quantity, 현재가, callOption, "");
                                        if (result == 0)
                                        {
                                            insertAutoDataGridView("매수주문(조건식:" + conditionObject.조건식명 + ")", 종목코드, 종목명, 현재가, quantity);
                                            DAY_BUY_COUNT++;

                                            // Removing before adding keeps one buyItemList entry
                                            // per code. The entry then blocks repeat buys when
                                            // reBuyCheckBox is checked.
                                            removeBuyItemList(종목코드, 종목명);

                                            var itemInfo = new ItemInfo(종목코드, 종목명);
                                            buyItemList.Add(itemInfo);

                                            // For a tradingview buy, the raised buy count is
                                            // stored both in the balance grid row and in the
                                            // matching Common.orderList entry, and then saveOrder
                                            // is called.
                                            if (isTradingviewBuy)
                                            {
                                                for (int i = 0; i < stockDataGridView.RowCount; i++)
                                                {
                                                    if (종목코드.Equals(stockDataGridView["잔고_종목코드", i].Value.ToString()))
                                                    {
                                                        stockDataGridView["잔고_트레이딩뷰매수횟수", i].Value = totalTradingviewBuyCount.ToString();
                                                        break;
                                                    }
                                                }

                                                var orderModel = Common.orderList.Find(o => o.종목코드.Equals(종목코드));
                                                if (orderModel != null)
                                                {
                                                    orderModel.구분 = "조건식분할매수";
                                                    orderModel.트레이딩뷰매수횟수 = totalTradingviewBuyCount.ToString();
                                                }
                                                saveOrder();
                                            }
                                        }
                                        else
                                        {
                                            CommonFunction.WriteMessage(messagTextBox, "-------------------------------------------");
                                            CommonFunction.WriteMessage(messagTextBox, "자동주문 매수주문이 실패하였습니다.");
                                            CommonFunction.WriteMessage(messagTextBox, "[자동주문 매수요청 실패][" + 종목코드 + "][" + 종목명 + "][" + result + "]");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (data.EntType.Equals("D"))
                {
                    CommonFunction.WriteMessage(messagTextBox, "[조건식 종목이탈][" + strConditionName + "][" + 종목코드 + "][" + 종목명 + "]");

                    if (conditionObject != null)
                    {
                        // An exit removes every recorded item for this code from the condition,
                        // not just one of them.
                        var itemObject = conditionObject.itemObjetList.Find(o => o.종목코드 == 종목코드);
                        if (itemObject != null)
                        {
                            conditionObject.itemObjetList.RemoveAll(o => o.종목코드 == 종목코드);
                        }
                    }

                    // Every row with this code is marked as an exit, not only the first one.
                    for (int i = 0; i < conditionItemDataGridView.RowCount; i++)
                    {
                        if (종목코드.Equals(conditionItemDataGridView["조건종목_종목코드", i].Value.ToString()))
                        {
                            conditionItemDataGridView["조건종목_구분", i].Value = "이탈";
                            conditionItemDataGridView["조건종목_조건식", i].Value = strConditionName;
                            conditionItemDataGridView["조건종목_구분", i].Style.BackColor = Color.Aqua;
                        }
                    }
                }
            }

            // This block is checked separately from the buy block. One condition can match both,
            // and in that case 현재가 here already holds any price adjusted for the buy order above.
            if (strConditionName.Equals(sellConditionComboBox.Text) || strConditionName.Equals(sellConditionComboBox2.Text) || strConditionName.Equals(sellConditionComboBox3.Text))
            {
                // Sells are considered only for entries while trading is active. The log row below
                // is added even when the stock is not held.
                if (data.EntType.Equals("I") && isTrading)
                {
                    for (int i = 0; i < stockDataGridView.RowCount; i++)
                    {
                        if (종목코드.Equals(stockDataGridView["잔고_종목코드", i].Value.ToString()))
                        {
                            var execSell = true;
                            // 가능수량 is the quantity available to sell, parsed with ToInt.
                            var rightQty = ToInt(stockDataGridView["잔고_가능수량", i].Value);
                            // A row marked 매도제외 ends the search without selling.
                            if (Convert.ToBoolean(stockDataGridView["잔고_매도제외", i].Value))
                            {
                                break;
                            }

                            if (delaySellCheckBox.Checked)
                            {
                                // The hold time in 매도보류, such as "10:30:00", is compared as 103000
                                // against the current HHmmss. A value of "-" or an empty cell
                                // never holds the sale back.
                                var curTime = DateTime.Now.ToString("HH") + DateTime.Now.ToString("mm") + DateTime.Now.ToString("ss");
                                var delSellText = stockDataGridView["잔고_매도보류", i].Value?.ToString() ?? "";
                                if (!"-".Equals(delSellText))
                                {
                                    delSellText = delSellText.Replace(":", "");
                                    if (ToInt(curTime) < ToInt(delSellText))
                                    {
                                        execSell = false;
                                        break;
                                    }
                                }
                            }

                            // Nothing is sold unless automatic selling is checked, even when there
                            // is no hold.
                            if (execSell && autoSellCheckBox.Checked)
                            {
                                int 매도주문수량 = 0;
                                if (sellRateAllCheckBox.Checked)
                                {
                                    매도주문수량 = rightQty;
                                }
                                else
                                {
                                    if (conditionObject.조건식명.Equals(sellConditionComboBox.Text))
                                    {
                                        // The quantity is the sell rate's share of 가능수량, rounded
                                        // by Convert.ToInt32 with ties going to the even number.
                                        // For example, 37 shares at 50 percent is 18.5, which
                                        // becomes 18.
                                        매도주문수량 = Convert.ToInt32(rightQty * ((int)sellCondRateNumericUpDown.Value * 0.01));
                                    }
                                    else if (conditionObject.조건식명.Equals(sellConditionComboBox2.Text))
                                    {
                                        매도주문수량 = Convert.ToInt32(rightQty * ((int)sellCondRateNumericUpDown2.Value * 0.01));
                                    }
                                    else if (conditionObject.조건식명.Equals(sellConditionComboBox3.Text))
                                    {
                                        매도주문수량 = Convert.ToInt32(rightQty * ((int)sellCondRateNumericUpDown3.Value * 0.01));
                                    }
                                }

                                // A result of 0 falls back to selling everything. For example, 4
                                // shares at 10 percent is 0.4, which rounds to 0, so all 4 shares
                                // are sold.
                                if (매도주문수량 == 0)
                                {
                                    매도주문수량 = rightQty;
                                }

                                sellStock(종목코드, 현재가, 매도주문수량, "매도주문(조건식:" + conditionObject.조건식명 + ")");
                            }
                        }
                    }

                    CommonFunction.WriteMessage(messagTextBox, "[매도조건식 종목편입][" + strConditionName + "][" + 종목코드 + "][" + 종목명 + "]");
                    conditionISellDataGridView.Rows.Insert(0);
                    conditionISellDataGridView["매도조건_구분", 0].Value = "매도";
                    conditionISellDataGridView["매도조건_종목코드", 0].Value = 종목코드;
                    conditionISellDataGridView["매도조건_종목명", 0].Value = 종목명;
                    // The sell log records 0 for both the price and the quantity, whatever was
                    // actually ordered.
                    conditionISellDataGridView["매도조건_현재가", 0].Value = string.Format("{0:N0}", 0);
                    conditionISellDataGridView["매도조건_가능수량", 0].Value = string.Format("{0:N0}", 0);
                    conditionISellDataGridView["매도조건_조건식", 0].Value = strConditionName;
                    conditionISellDataGridView["매도조건_시간", 0].Value = DateTime.Now.ToString("HH:mm:ss");
                    conditionISellDataGridView.ClearSelection();
                }
            }
            // Runs after every event that passes the early returns in ProcessRealConditionAsync,
            // including exits and conditions that match no selected combo box.
            isAccount2 = true;
            searchRealStock();
        }

        /// <summary>
        /// Runs the action on the UI thread. Off that thread, BeginInvoke queues it and returns
        /// immediately, so the caller does not wait for the action to finish.
        /// </summary>
        private void RunOnUI(Action a)
        {
            if (InvokeRequired)
                BeginInvoke(a);
            else
                a();
        }

        /// <summary>
        /// Null counts as "0", and commas and spaces are removed. For example, "1,234" becomes
        /// 1234, while "12.5" or other unparsable text gives 0, because TryParse sets the result to
        /// 0 when it fails.
        /// </summary>
        private static int ToInt(object value)
        {
            var text = (value ?? "0").ToString().Replace(",", "").Trim();
            int.TryParse(text, out var result);
            return result;
        }

        /// <summary>
        /// Works the same way as ToInt but with a long range. Text that cannot be parsed gives 0.
        /// </summary>
        private static long ToLong(object value)
        {
            var text = (value ?? "0").ToString().Replace(",", "").Trim();
            long.TryParse(text, out var result);
            return result;
        }

        /// <summary>
        /// Null counts as "0" and commas are removed before parsing, so "1,234.5" becomes 1234.5.
        /// Unparsable text gives 0.
        /// </summary>
        private static double ToDouble(object value)
        {
            var text = (value ?? "0").ToString().Replace(",", "").Trim();
            double.TryParse(text, out var result);
            return result;
        }
    }
}
