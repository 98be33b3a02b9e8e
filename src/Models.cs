/*
 * Holds the state and data shapes shared across the trading program. Static lists on Common hold
 * the condition list and the per-code order records, and every form and handler in the process
 * reads and writes the same instances. Plain classes carry the saved settings, condition members
 * with their quotes, and broker messages: tokens, condition signals and order notices. KV strips a
 * broker code prefix and HogaPrice steps a price by tick units; neither keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyvoLio
{
    public static class Constants
    {
        public const string PROGRAM_ALIAS = "CyvoLio";
        // Profile 2 and later use config{N}.json and orders{N}.json.
        public static int ProfileIndex = 1;
    }

    public static class Common
    {
        /// <summary>
        /// Static, so nothing resets these between forms opened in the same process; only the code
        /// that writes them can clear them.
        /// </summary>
        public static bool isLogin;
        public static List<ConditonObject> conditionObjectList = new List<ConditonObject>();
        public static List<OrderModel> orderList = new List<OrderModel>();
    }

    public static class CommonFunction
    {
        public static void WriteMessage(TextBox textBox, string message)
        {
            // The stamp is the local clock in 24-hour form, so a line reads like "[09:05:03]
            // message". Each call adds exactly one Environment.NewLine-terminated line.
            textBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);
        }
    }

    public static class KV
    {
        /// <summary>
        /// Stock code out of a broker field: "A005930" gives "005930", null gives "".
        /// </summary>
        public static string Code(string value)
        {
            // Trims before the check, so " A005930 " gives "005930". Only one leading capital A is
            // removed: "AA1" gives "A1", and "a005930" is left as it is.
            var code = (value ?? "").Trim();
            return code.StartsWith("A") ? code.Substring(1) : code;
        }
    }

    public class ConditonObject
    {
        public string 조건식번호;
        public string 조건식명;
        public List<ItemObject> itemObjetList = new List<ItemObject>();

        /// <summary>
        /// seq goes into 조건식번호 and name into 조건식명; itemObjetList always starts empty.
        /// </summary>
        public ConditonObject(string seq, string name)
        {
            조건식번호 = seq;
            조건식명 = name;
        }
    }

    public class ItemObject
    {
        public string 종목코드;
        public string 종목명;
        public int 현재가;
        public string 등락률;
        public int 전일대비;
        public int 거래량;

        public ItemObject(string 종목코드, string 종목명, int 현재가, string 등락률, int 전일대비, int 거래량)
        {
            this.종목코드 = 종목코드;
            this.종목명 = 종목명;
            this.현재가 = 현재가;
            this.등락률 = 등락률;
            this.전일대비 = 전일대비;
            this.거래량 = 거래량;
        }
    }

    public class ItemInfo
    {
        public string itemCode;
        public string itemName;

        public ItemInfo(string code, string name)
        {
            itemCode = code;
            itemName = name;
        }
    }

    // One entry per held code in orders.json: the split-buy count outlives a restart.
    public class OrderModel
    {
        public string 종목코드;
        public string 구분;
        /// <summary>
        /// Kept as text rather than a number; after one split buy it is written and read back as
        /// "1".
        /// </summary>
        public string 트레이딩뷰매수횟수;
    }

    // config.json beside the program.
    public class ConfigModel
    {
        public string apiKey = "";
        public string secretKey = "";
        public string restUrl = "https://api.kiwoom.com";
        public string wsUrl = "wss://api.kiwoom.com:10000/api/dostk/websocket";
        /// <summary>
        /// Each field has the name of a form combo box and holds the condition name chosen there.
        /// An unchosen combo is saved as "".
        /// </summary>
        public string buyConditionComboBox, buyConditionComboBox2, buyConditionComboBox3, buyConditionComboBox4,
            buyConditionComboBox5, buyConditionComboBox6, buyConditionComboBox7;
        public string sellConditionComboBox, sellConditionComboBox2, sellConditionComboBox3;
    }

    public class HogaPrice
    {
        /// <summary>
        /// The price moved by steps tick units; each step takes the tick of the band the price is in then.
        /// </summary>
        public int getHogaPrice(int price, int steps, string code)
        {
            // Each step reads the tick of the price as it is before that step. So 1999 + 2 steps
            // goes 1999 → 2000 (tick 1) → 2005 (tick 5), and 5000 − 1 step takes the tick of 10,
            // giving 4990. A steps value of 0 returns the price unchanged.
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                price += steps > 0 ? tick(price) : -tick(price);
            }
            return price;
        }

        private static int tick(int price)
        {
            // Each bound belongs to the band above it: 2000 gets tick 5 and 500000 gets tick 1000.
            if (price < 2000) return 1;
            if (price < 5000) return 5;
            if (price < 20000) return 10;
            if (price < 50000) return 50;
            if (price < 200000) return 100;
            if (price < 500000) return 500;
            return 1000;
        }
    }

    public class WsConditionItem
    {
        public string Seq;
        public string Name;
    }

    public class WsRealConditionData
    {
        public string CondSeq;
        public string StockCode;
        public string EntType;
    }
}

namespace CyvoLio.Models.Kiwoom.Event.Order
{
    public class WsOrderNotifyData
    {
        public string AccNo, Gubun, StockCode, StockName, BuySellType, OrderStatus, OrderQty, FillQty, FillPrice;
    }
}

namespace CyvoLio.Models.Auth
{
    public class TokenResponse
    {
        public string token;
        public int return_code;
        public string return_msg;
    }
}
