/*
 * Wraps the broker's HTTP and WebSocket interfaces. KiwoomRestClient posts JSON requests and
 * returns the parsed replies, while KiwoomApi gets a token, opens the socket, logs in and turns
 * pushed messages into events. Connect must succeed before any socket method is used, since send
 * uses the socket it creates and Rest.Post needs the token it stores. A background receive loop
 * reassembles frames and hands each message to dispatch, which answers PINGs, completes the
 * pending login and raises the matching event. When the loop exits it releases any waiting login
 * and raises OnDisconnected. Orders and name lookups block the caller until the HTTP reply
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyvoLio.Models.Auth;
using CyvoLio.Models.Kiwoom.Event.Order;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyvoLio
{
    /// <summary>
    /// The broker's REST calls: POST {restUrl}/api/dostk/{acnt|stkinfo|ordr} with api-id and the bearer token.
    /// </summary>
    public class KiwoomRestClient
    {
        /// <summary>
        /// One HttpClient is shared by every instance, so all clients reuse its connections.
        /// Headers are set on each request message rather than on the client.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        private readonly string restUrl;
        /// <summary>
        /// Bearer token sent by Post. It stays empty until KiwoomApi.Connect stores the token from
        /// GetToken.
        /// </summary>
        public string Token = "";

        public KiwoomRestClient(string restUrl)
        {
            this.restUrl = restUrl.TrimEnd('/');
        }

        public async Task<TokenResponse> GetToken(string appKey, string secretKey)
        {
            var body = new JObject { ["grant_type"] = "client_credentials", ["appkey"] = appKey, ["secretkey"] = secretKey };
            // The reply body is deserialized whatever the HTTP status, and Connect judges success
            // by return_code and the token field.
            var res = await http.PostAsync(restUrl + "/oauth2/token", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<TokenResponse>(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<JObject> Post(string path, string apiId, JObject body)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, restUrl + "/api/dostk/" + path)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            req.Headers.Add("api-id", apiId);
            // Added without header validation, so the value goes out exactly as "Bearer " plus
            // Token.
            req.Headers.TryAddWithoutValidation("authorization", "Bearer " + Token);
            var res = await http.SendAsync(req).ConfigureAwait(false);
            // A reply body that is not a JSON object makes JObject.Parse throw, and the exception
            // reaches the caller.
            return JObject.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        // ka10001 주식기본정보: cur_prc, flu_rt, pred_pre, trde_qty, stk_nm
        public Task<JObject> GetStockBasicInfo(string code)
        {
            return Post("stkinfo", "ka10001", new JObject { ["stk_cd"] = code });
        }
    }

    /// <summary>
    /// The broker's REST and WebSocket API. Events are raised on the socket's thread.
    /// </summary>
    public class KiwoomApi
    {
        public KiwoomRestClient Rest { get; }
        // return_msg of the last failed Connect
        public string LastMessage = "";

        public event EventHandler<List<WsConditionItem>> OnReceiveConditionList;
        public event EventHandler<JObject> OnReceiveConditionData;
        public event EventHandler<WsRealConditionData> OnReceiveRealCondition;
        public event EventHandler<WsOrderNotifyData> OnReceiveOrderNotify;
        public event EventHandler<JObject> OnReceiveRealData;
        public event EventHandler OnDisconnected;

        private readonly string wsUrl;
        /// <summary>
        /// Allows one send at a time. ClientWebSocket supports only one outstanding SendAsync, and
        /// sends come both from UI calls and from the receive loop's PING replies.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private ClientWebSocket ws;
        /// <summary>
        /// Completed either by the LOGIN reply or by receiveLoop with return_code -1 when the
        /// socket closes, so Connect's await ends either way.
        /// </summary>
        private TaskCompletionSource<JObject> loginAnswer;

        public KiwoomApi(string restUrl, string wsUrl)
        {
            Rest = new KiwoomRestClient(restUrl);
            this.wsUrl = wsUrl;
        }

        public async Task<bool> Connect(string appKey, string secretKey)
        {
            try
            {
                var token = await Rest.GetToken(appKey, secretKey);
                // A non-zero return_code or a missing token stops here, before any socket is
                // opened.
                if (token.return_code != 0 || string.IsNullOrEmpty(token.token))
                {
                    LastMessage = token.return_msg;
                    return false;
                }
                Rest.Token = token.token;
                ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(wsUrl), CancellationToken.None);
                // Created before the receive loop starts and before LOGIN is sent, so the reply
                // can never arrive with nothing to complete.
                loginAnswer = new TaskCompletionSource<JObject>();
                // The loop runs on the thread pool, and every event is raised from there rather
                // than from the caller's thread.
                _ = Task.Run(receiveLoop);
                await send(new JObject { ["trnm"] = "LOGIN", ["token"] = token.token }.ToString(Formatting.None));
                var login = await loginAnswer.Task;
                LastMessage = login["return_msg"]?.ToString() ?? "";
                // Succeeds only when the server's return_code reads "0". The disconnect result set
                // by receiveLoop carries -1 and so returns false.
                return login["return_code"]?.ToString() == "0";
            }
            catch (Exception ex)
            {
                // Failures in the token request, the socket connect or the LOGIN send all end here
                // with the exception message.
                LastMessage = ex.Message;
                return false;
            }
        }

        public void GetConditionList()
        {
            // Fire and forget: the list comes back as a CNSRLST message and is raised through
            // OnReceiveConditionList.
            _ = send("{\"trnm\":\"CNSRLST\"}");
        }

        public void SendCondition(string seq)
        {
            // The reply to this request comes back as a CNSRREQ message and is raised through
            // OnReceiveConditionData.
            _ = send(new JObject { ["trnm"] = "CNSRREQ", ["seq"] = seq, ["search_type"] = "1", ["stex_tp"] = "K", ["cont_yn"] = "N", ["next_key"] = "" }.ToString(Formatting.None));
        }

        public void SetRealReg(IEnumerable<string> codes, string type)
        {
            // All codes and the single type go into one data entry. For example, codes
            // ["111111","222222"] with type "0B" give data
            // [{"item":["111111","222222"],"type":["0B"]}], registered in group "1".
            var data = new JArray(new JObject { ["item"] = new JArray(codes), ["type"] = new JArray(type) });
            _ = send(new JObject { ["trnm"] = "REG", ["grp_no"] = "1", ["refresh"] = "1", ["data"] = data }.ToString(Formatting.None));
        }

        /// <summary>
        /// orderType 1 buy (kt10000), 2 sell (kt10001); hogaGb "00" limit, "03" market. Returns return_code, 0 when accepted.
        /// </summary>
        public int SendOrder(string rqName, string accNo, int orderType, string code, int qty, int price, string hogaGb, string orgOrderNo)
        {
            // The body is built from code, qty, price and hogaGb. A price of 0 sends an empty
            // ord_uv, and hogaGb "03" maps to trde_tp "3" while any other value maps to "0".
            var body = new JObject
            {
                ["dmst_stex_tp"] = "KRX",
                ["stk_cd"] = code,
                ["ord_qty"] = qty.ToString(),
                ["ord_uv"] = price == 0 ? "" : price.ToString(),
                ["trde_tp"] = "03".Equals(hogaGb) ? "3" : "0",
                ["cond_uv"] = ""
            };
            try
            {
                // Blocks the calling thread, which may be the UI thread, until the HTTP reply
                // arrives. Task.Run starts the post on the thread pool.
                var res = Task.Run(() => Rest.Post("ordr", orderType == 1 ? "kt10000" : "kt10001", body)).Result;
                // A reply without return_code yields -1, the same value returned for an exception.
                return res["return_code"]?.Value<int>() ?? -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SendOrder] " + ex.Message);
                return -1;
            }
        }

        public string GetMasterCodeName(string code)
        {
            try
            {
                // Blocks the same way as SendOrder. A missing stk_nm or any failure gives an empty
                // string.
                return Task.Run(() => Rest.GetStockBasicInfo(code)).Result["stk_nm"]?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GetMasterCodeName] " + ex.Message);
                return "";
            }
        }

        private async Task send(string text)
        {
            await sendLock.WaitAsync();
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task receiveLoop()
        {
            // Messages longer than 8192 bytes arrive over several ReceiveAsync calls and are
            // joined in the MemoryStream until EndOfMessage.
            var buffer = new byte[8192];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        text.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // A close frame ends the loop without dispatching anything.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    try
                    {
                        // A message that fails to parse, or whose handler throws, is logged and
                        // skipped so the loop keeps reading.
                        await dispatch(Encoding.UTF8.GetString(text.ToArray()));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[KiwoomApi] " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[KiwoomApi] socket: " + ex.Message);
            }
            // Releases a Connect that is still waiting for LOGIN. TrySetResult does nothing if the
            // login reply already arrived.
            loginAnswer.TrySetResult(new JObject { ["return_code"] = -1, ["return_msg"] = "연결이 끊어졌습니다." });
            try
            {
                // Handler exceptions are caught here because nothing awaits this loop.
                OnDisconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[KiwoomApi] " + ex.Message);
            }
        }

        private async Task dispatch(string text)
        {
            var msg = JObject.Parse(text);
            switch (msg["trnm"]?.ToString())
            {
                case "LOGIN":
                    loginAnswer.TrySetResult(msg);
                    break;
                case "PING":
                    // Echoes the PING text back unchanged through the locked send.
                    await send(text);
                    break;
                case "CNSRLST":
                    // Each data entry is an array with the sequence at index 0 and the name at
                    // index 1. Missing data gives an empty list, which is still raised.
                    var items = (msg["data"] as JArray ?? new JArray()).Select(d => new WsConditionItem { Seq = d[0]?.ToString(), Name = d[1]?.ToString() }).ToList();
                    OnReceiveConditionList?.Invoke(this, items);
                    break;
                case "CNSRREQ":
                    OnReceiveConditionData?.Invoke(this, msg);
                    break;
                case "REAL":
                    foreach (var item in msg["data"] as JArray ?? new JArray())
                    {
                        // Missing values become an empty object, so every field lookup below
                        // yields null instead of throwing.
                        var values = item["values"] ?? new JObject();
                        // Only types "02", "00" and "0B" raise events, and any other type in the
                        // batch is skipped.
                        var type = item["type"]?.ToString();
                        if (type == "02")
                        {
                            // Unlike the order notice below, absent fields here stay null rather
                            // than becoming empty strings.
                            OnReceiveRealCondition?.Invoke(this, new WsRealConditionData { CondSeq = values["841"]?.ToString(), StockCode = KV.Code(values["9001"]?.ToString()), EntType = values["843"]?.ToString() });
                        }
                        else if (type == "00")
                        {
                            // Gubun is always "0", and absent fields become empty strings.
                            OnReceiveOrderNotify?.Invoke(this, new WsOrderNotifyData
                            {
                                AccNo = values["9201"]?.ToString() ?? "",
                                Gubun = "0",
                                StockCode = KV.Code(values["9001"]?.ToString()),
                                StockName = values["302"]?.ToString() ?? "",
                                BuySellType = values["907"]?.ToString() ?? "",
                                OrderStatus = values["913"]?.ToString() ?? "",
                                OrderQty = values["900"]?.ToString() ?? "",
                                FillQty = values["911"]?.ToString() ?? "",
                                FillPrice = values["910"]?.ToString() ?? ""
                            });
                        }
                        else if (type == "0B")
                        {
                            // The whole item, with its item code and raw values, goes to the
                            // handler unparsed.
                            OnReceiveRealData?.Invoke(this, (JObject)item);
                        }
                    }
                    break;
            }
        }
    }
}
