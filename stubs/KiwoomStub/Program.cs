// KiwoomStub: a small stand-in of the broker's REST and WebSocket server, for running and testing CyvoLio on a
// machine without the broker. It is not the broker's server: it answers only what CyvoLio sends, and computes every
// answer from its data file (market.json, or the file named by the first argument) and from the orders it takes.
// POST /stub/signal {seq, code, type "I"|"D"} plays the exchange's part: a stock enters or leaves a condition.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var dataFile = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : Path.Combine(AppContext.BaseDirectory, "market.json");
var market = JsonSerializer.Deserialize<Market>(File.ReadAllText(dataFile), new JsonSerializerOptions { IncludeFields = true });
var tokens = new HashSet<string>();
var sessions = new List<Session>();
var outstanding = new List<JsonObject>();
var orderNo = 0;
var gate = new object();

var app = WebApplication.Create(args.Where(a => a != dataFile).ToArray());
app.UseWebSockets();

app.MapPost("/oauth2/token", (JsonObject body) =>
{
    if ((string)body["appkey"] != market.appkey || (string)body["secretkey"] != market.secretkey)
    {
        return new JsonObject { ["return_code"] = 3, ["return_msg"] = "appkey 또는 secretkey가 올바르지 않습니다." };
    }
    var token = Guid.NewGuid().ToString("N");
    lock (gate) tokens.Add(token);
    return new JsonObject { ["token"] = token, ["token_type"] = "bearer", ["return_code"] = 0, ["return_msg"] = "정상적으로 처리되었습니다" };
});

app.MapPost("/api/dostk/{path}", async (HttpRequest req, JsonObject body) =>
{
    var notices = new List<JsonObject>();
    JsonObject answer;
    Session[] loggedIn;
    lock (gate)
    {
        var token = req.Headers.Authorization.ToString().Replace("Bearer ", "");
        answer = tokens.Contains(token) ? rest(req.Headers["api-id"].ToString(), body, notices) : fail("인증에 실패하였습니다.");
        loggedIn = sessions.Where(s => s.Login).ToArray();
    }
    foreach (var notice in notices)
    {
        foreach (var s in loggedIn) await s.Send(notice);
    }
    return answer;
});

app.Map("/api/dostk/websocket", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    var session = new Session { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
    lock (gate) sessions.Add(session);
    var buffer = new byte[8192];
    try
    {
        while (session.Socket.State == WebSocketState.Open)
        {
            var text = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await session.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                text.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            if (r.MessageType == WebSocketMessageType.Close) break;
            List<JsonObject> answers;
            lock (gate) answers = socket(session, JsonNode.Parse(text.ToArray()).AsObject());
            foreach (var a in answers) await session.Send(a);
        }
    }
    catch (WebSocketException) { }
    lock (gate) sessions.Remove(session);
});

app.MapPost("/stub/signal", async (JsonObject body) =>
{
    string seq = (string)body["seq"], code = (string)body["code"], type = (string)body["type"];
    Session[] targets;
    lock (gate)
    {
        var cond = market.conditions.Find(c => c.seq == seq);
        if (cond == null) return Results.NotFound();
        cond.codes.Remove(code);
        if (type == "I") cond.codes.Add(code);
        targets = sessions.Where(s => s.Login && s.Conditions.Contains(seq)).ToArray();
    }
    var real = realMessage("02", code, new JsonObject { ["841"] = seq, ["9001"] = "A" + code, ["843"] = type, ["20"] = DateTime.Now.ToString("HHmmss") });
    foreach (var s in targets) await s.Send(real);
    return Results.Ok(new { sent = targets.Length });
});

app.Run();

// One REST call, under the lock. Order notices to send go into notices.
JsonObject rest(string apiId, JsonObject body, List<JsonObject> notices)
{
    switch (apiId)
    {
        case "ka10001":
            var s = stock((string)body["stk_cd"]);
            if (s == null) return fail("종목정보가 없습니다.");
            return ok(new JsonObject { ["stk_cd"] = s.code, ["stk_nm"] = s.name, ["cur_prc"] = signed(s, s.price), ["pred_pre"] = s.change.ToString("+0;-0;0"), ["flu_rt"] = s.rate, ["trde_qty"] = s.volume.ToString() });
        case "ka00001":
            return ok(new JsonObject { ["acctNo"] = market.account });
        case "kt00001":
            return ok(new JsonObject { ["entr"] = market.cash.ToString("D15"), ["ord_alow_amt"] = market.cash.ToString("D15") });
        case "kt00018":
            var rows = new JsonArray(market.holdings.Select(h => (JsonNode)new JsonObject
            {
                ["stk_cd"] = "A" + h.code, ["stk_nm"] = stock(h.code)?.name, ["rmnd_qty"] = h.qty.ToString("D15"), ["trde_able_qty"] = h.qty.ToString("D15"),
                ["pur_pric"] = h.price.ToString("D15"), ["pur_amt"] = (h.qty * h.price).ToString("D15"), ["cur_prc"] = stock(h.code)?.price.ToString("D15")
            }).ToArray());
            return ok(new JsonObject { ["acnt_evlt_remn_indv_tot"] = rows });
        case "ka10075":
            return ok(new JsonObject { ["oso"] = new JsonArray(outstanding.Select(o => o.DeepClone()).ToArray()) });
        case "kt10000":
        case "kt10001":
            return order(apiId == "kt10000", body, notices);
    }
    return fail("지원하지 않는 api-id 입니다: " + apiId);
}

// A market order, or a limit order at or through the current price, fills at once at the current price.
JsonObject order(bool buy, JsonObject body, List<JsonObject> notices)
{
    var s = stock((string)body["stk_cd"]);
    if (s == null) return fail("종목정보가 없습니다.");
    long.TryParse((string)body["ord_qty"], out var qty);
    long.TryParse((string)body["ord_uv"], out var limit);
    var isMarket = (string)body["trde_tp"] == "3";
    if (qty <= 0 || (!isMarket && limit <= 0)) return fail("주문수량 또는 주문가격이 올바르지 않습니다.");
    var fills = isMarket || (buy ? limit >= s.price : limit <= s.price);
    var holding = market.holdings.Find(h => h.code == s.code);
    if (buy && qty * (fills ? s.price : limit) > market.cash) return fail("주문가능금액이 부족합니다.");
    if (!buy && qty > (holding?.qty ?? 0)) return fail("매도가능수량이 부족합니다.");

    var no = (++orderNo).ToString("D7");
    JsonObject notice(string status, string fillQty, string fillPrice) => realMessage("00", s.code, new JsonObject
    {
        ["9201"] = market.account, ["9203"] = no, ["9001"] = "A" + s.code, ["302"] = s.name, ["907"] = buy ? "2" : "1",
        ["913"] = status, ["900"] = qty.ToString(), ["911"] = fillQty, ["910"] = fillPrice
    });
    notices.Add(notice("접수", "", ""));
    if (!fills)
    {
        // In this stub an outstanding order stays listed for good, because nothing ever fills or
        // cancels it. On a real exchange, a resting limit order fills once the market reaches its
        // price.
        outstanding.Add(new JsonObject { ["ord_no"] = no, ["stk_cd"] = s.code, ["stk_nm"] = s.name, ["ord_qty"] = qty.ToString(), ["ord_pric"] = limit.ToString(), ["oso_qty"] = qty.ToString(), ["io_tp_nm"] = buy ? "+매수" : "-매도" });
        return ok(new JsonObject { ["ord_no"] = no });
    }
    if (buy)
    {
        market.cash -= qty * s.price;
        if (holding == null) market.holdings.Add(holding = new Holding { code = s.code });
        holding.price = (holding.qty * holding.price + qty * s.price) / (holding.qty + qty);
        holding.qty += qty;
    }
    else
    {
        market.cash += qty * s.price;
        holding.qty -= qty;
        if (holding.qty == 0) market.holdings.Remove(holding);
    }
    notices.Add(notice("체결", qty.ToString(), s.price.ToString()));
    return ok(new JsonObject { ["ord_no"] = no });
}

// One socket request, under the lock: the answers to send back.
List<JsonObject> socket(Session session, JsonObject msg)
{
    var trnm = (string)msg["trnm"];
    if (trnm == "LOGIN")
    {
        session.Login = tokens.Contains((string)msg["token"]);
        return [session.Login ? ok(new JsonObject { ["trnm"] = "LOGIN" }) : fail("토큰이 유효하지 않습니다.", "LOGIN")];
    }
    if (!session.Login) return [];
    switch (trnm)
    {
        case "CNSRLST":
            return [ok(new JsonObject { ["trnm"] = trnm, ["data"] = new JsonArray(market.conditions.Select(c => (JsonNode)new JsonArray(c.seq, c.name)).ToArray()) })];
        case "CNSRREQ":
            var seq = (string)msg["seq"];
            var cond = market.conditions.Find(c => c.seq == seq);
            if (cond == null) return [fail("조건검색식이 없습니다.", trnm)];
            session.Conditions.Add(seq);
            var data = cond.codes.Select(stock).Where(s => s != null).Select(s => (JsonNode)new JsonObject
            {
                ["9001"] = "A" + s.code, ["302"] = s.name, ["10"] = signed(s, s.price), ["11"] = s.change.ToString("+0;-0;0"), ["12"] = s.rate, ["13"] = s.volume.ToString()
            });
            return [ok(new JsonObject { ["trnm"] = trnm, ["seq"] = seq, ["cont_yn"] = "N", ["next_key"] = "", ["data"] = new JsonArray(data.ToArray()) })];
        case "REG":
            var answers = new List<JsonObject> { ok(new JsonObject { ["trnm"] = trnm }) };
            foreach (var reg in msg["data"]!.AsArray())
            {
                if (!reg["type"]!.AsArray().Any(t => (string)t == "0B")) continue;
                foreach (var s in reg["item"]!.AsArray().Select(i => stock((string)i)).Where(s => s != null))
                {
                    // This stub sends one quote per item, only at registration, using the fixed
                    // values from its data file. A real-time registration with the broker keeps
                    // sending quotes as trades happen.
                    answers.Add(realMessage("0B", s.code, new JsonObject
                    {
                        ["10"] = signed(s, s.price), ["11"] = s.change.ToString("+0;-0;0"), ["12"] = s.rate, ["13"] = s.volume.ToString(), ["14"] = (s.price * s.volume / 1000000).ToString()
                    }));
                }
            }
            return answers;
    }
    return [];
}

Stock stock(string code) => market.stocks.Find(s => "A" + s.code == code || s.code == code);
string signed(Stock s, long value) => (s.change > 0 ? "+" : s.change < 0 ? "-" : "") + value;
JsonObject ok(JsonObject answer)
{
    answer["return_code"] = 0;
    answer["return_msg"] = "정상적으로 처리되었습니다";
    return answer;
}
JsonObject fail(string message, string trnm = null) => trnm == null
    ? new JsonObject { ["return_code"] = 1, ["return_msg"] = message }
    : new JsonObject { ["trnm"] = trnm, ["return_code"] = 1, ["return_msg"] = message };
JsonObject realMessage(string type, string code, JsonObject values) =>
    new JsonObject { ["trnm"] = "REAL", ["data"] = new JsonArray(new JsonObject { ["type"] = type, ["item"] = code, ["values"] = values }) };

class Market
{
    public string appkey, secretkey, account;
    public long cash;
    public List<Stock> stocks = [];
    public List<Condition> conditions = [];
    public List<Holding> holdings = [];
}
class Stock { public string code, name, rate; public long price, change, volume; }
class Condition { public string seq, name; public List<string> codes = []; }
class Holding { public string code; public long qty, price; }
class Session
{
    public WebSocket Socket;
    public bool Login;
    public HashSet<string> Conditions = [];
    private readonly SemaphoreSlim sendLock = new(1, 1);

    public async Task Send(JsonObject message)
    {
        await sendLock.WaitAsync();
        try
        {
            await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
        }
        catch (WebSocketException) { }
        finally
        {
            sendLock.Release();
        }
    }
}
