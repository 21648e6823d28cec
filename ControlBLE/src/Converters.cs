/*
 * Converts between the device's text settings and the integer indexes shown in the app's pickers.
 * Each StringToInt method has an IntToString partner that reverses it.
 */
using System;
namespace ControlBLE
{
    public class Converters
    {
        /// <summary>
        /// Maps NW, BT, SL, OT and LV to 0–4. Any other code, including one with different casing,
        /// also gives 0, the same as "NW".
        /// </summary>
        public static int StringToInt_SourceInput(string value)
        {
            int index = 0;
            switch (value)
            {
                case "NW":
                    index = 0;
                    break;
                case "BT":
                    index = 1;
                    break;
                case "SL":
                    index = 2;
                    break;
                case "OT":
                    index = 3;
                    break;
                case "LV":
                    index = 4;
                    break;

            }
            return index;
        }

        /// <summary>
        /// Reverses StringToInt_SourceInput; any index outside 0–4 gives an empty string.
        /// </summary>
        public static string IntToString_SourceInput(int value)
        {
            string result = "";
            switch (value)
            {
                case 0:
                    result = "NW";
                    break;
                case 1:
                    result = "BT";
                    break;
                case 2:
                    result = "SL";
                    break;
                case 3:
                    result = "OT";
                    break;
                case 4:
                    result = "LV";
                    break;
            }
            return result;
        }

        /// <summary>
        /// The smaller source list: BT, OT and LV map to 0–2, and an unknown code also gives 0.
        /// </summary>
        public static int StringToInt_SourceInput_B12(string value)
        {
            int index = 0;
            switch (value)
            {
                case "BT":
                    index = 0;
                    break;
                case "OT":
                    index = 1;
                    break;
                case "LV":
                    index = 2;
                    break;
            }
            return index;
        }

        /// <summary>
        /// Reverses StringToInt_SourceInput_B12; an index outside 0–2 gives an empty string.
        /// </summary>
        public static string IntToString_SourceInput_B12(int value)
        {
            string result = "";
            switch (value)
            {
                case 0:
                    result = "BT";
                    break;
                case 1:
                    result = "OT";
                    break;
                case 2:
                    result = "LV";
                    break;
            }
            return result;
        }


        /// <summary>
        /// "NC" gives 0; otherwise the leading digit is parsed, so "4C" gives 4. A string that does
        /// not start with a digit throws FormatException.
        /// </summary>
        public static int StringToInt_CommsType(string value)
        {
            int data;
            if (value == "NC")
            {
                data = 0;
            }
            else
            {
                data = int.Parse(value.Substring(0, 1));
            }

            return data;
        }

        /// <summary>
        /// The result depends only on input: 0 or 1 give "4C", and any other value gives "NC".
        /// </summary>
        public static string IntToString_CommsType(int value,int input)
        {
            string result;

            if (input == 0)
            {
                result = "4C";
            }
            else if (input == 1)
            {
                result = "4C";
            }
            else
            {
                result = "NC";
            }
            return result;
        }

        /// <summary>
        /// Reads the leading digit and makes it zero-based: "2A" gives 1. A non-digit first
        /// character throws.
        /// </summary>
        public static int StringToInt_Addr(string value)
        {
            int result = int.Parse(value.Substring(0, 1)) - 1;
            return result;
        }

        /// <summary>
        /// Reverses StringToInt_Addr: 1 gives "2A".
        /// </summary>
        public static string IntToString_Addr(int value)
        {
            value += 1;
            return string.Format("{0}A", value.ToString());
        }
        /// <summary>
        /// Device levels 28–87 map to picker indexes 1–60: "45" gives 18. Values below 28 or above
        /// 87, and unparsable text, all give 0.
        /// </summary>
        public static int StringToInt_StartVolume(string value)
        {
            int data = 0;
            int res = 0;
            try
            {
                res = int.Parse(value);
            }
            catch (Exception)
            {
                res = 0;
            }

            if (res < 28)
            {
                data = 0;
            }
            else if (res >= 28 && res <= 87)
            {
                data = res - 27;
            }
            else
            {
                data = 0;
            }
            return data;
        }

        /// <summary>
        /// Index 0 becomes "27" and any other index n becomes n + 27, so 18 gives "45".
        /// </summary>
        public static string IntToString_StartVolume(int value)
        {
            string data = "";
            if (value == 0)
            {
                data = "27";
            }
            else
            {
                data = (value + 27).ToString();
            }
            return data;
        }

        /// <summary>
        /// Offsets the level by 28: "30" gives 2. Anything below 28, and unparsable text, gives 0;
        /// there is no upper bound.
        /// </summary>
        public static int StringToInt_MaxVolume(string value)
        {
            int data = 0;
            int result = 0;
            try
            {
                result = int.Parse(value);
            }
            catch (Exception)
            {
                result = 0;
            }
            if (result >= 28)
            {
                data = result - 28;
            }
            else
            {
                data = 0;
            }

            return data;
        }

        /// <summary>
        /// Reverses StringToInt_MaxVolume: 2 gives "30".
        /// </summary>
        public static string IntToString_MaxVolume(int value)
        {
            return (value + 28).ToString();
        }


        /// <summary>
        /// Case-insensitive: only "on" gives true, and any other text gives false. A null value
        /// throws at ToLower.
        /// </summary>
        public static bool OnOffToBool(string value)
        {
          switch (value.ToLower())
            {
                case "on":
                    {
                        return true;
                    }
                case "off":
                    {
                        return false;
                    }
                default:
                    {
                        return false;
                    }
            }              
        }

        /// <summary>
        /// True becomes "on" and false becomes "off", in lower case.
        /// </summary>
        public static string BoolToOnOFF(bool value)
        {
            string result;

            if (value.ToString() == "True")
            {
                result = "on";
            }
            else
            {
                result = "off";
            }
            return result;
        }
    }
}
