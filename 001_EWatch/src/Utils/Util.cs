/*
 * Static helpers used across the service: an emptiness test for any object, lenient parsing of
 * numbers and dates, lookup of action types by reflection, mapping between months and English
 * abbreviations, type conversion and splitting strings into chunks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EWatch.Utils
{
    public class Util
    {
        /// <summary>
        /// オブジェクトがNullか未入力か
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(object obj)
        {
            // Checks go in order: string, array, ICollection, IDictionary, then any IEnumerable.
            // Any other object is never empty, so a boxed 0 counts as present, while a nullable
            // with no value boxes to null and counts as empty.
            if (obj == null)
            {
                return true;
            }

            Type objType = obj.GetType();

            if (objType == typeof(string))
            {
                return (obj as string).Length == 0;
            }
            else if (objType.IsArray)
            {
                return (obj as Array).Length == 0;
            }
            else if (typeof(ICollection).IsAssignableFrom(objType))
            {
                return (obj as ICollection).Count == 0;
            }
            else if (typeof(IDictionary).IsAssignableFrom(objType))
            {
                return (obj as IDictionary).Count == 0;
            }
            else if (typeof(IEnumerable).IsAssignableFrom(objType))
            {
                // Only the first element is fetched, so a lazy sequence is started but not run to
                // the end.
                foreach (var o in (obj as IEnumerable))
                {
                    return false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// 文字列をintに変換して返します。
        /// <para></para>
        /// 未入力の場合はnullを返します。
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int? StringToInt(string value)
        {
            // The TryParse result is ignored, so text such as "abc" yields 0 rather than null;
            // only null or "" give null.
            if (!IsNullOrEmpty(value))
            {
                int n = 0;
                int.TryParse(value, out n);
                return n;
            }
            return null;
        }

        /// <summary>
        /// 文字列をDateTimeに変換して返します。
        /// <para></para>
        /// 変換に失敗した場合はnullを返します。
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime? StringToDateTime(string value)
        {
            try
            {
                // Parses with the current culture; null or unparseable text throws inside the try
                // and returns null.
                return DateTime.Parse(value);
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// 指定した名前空間にある型を返します。
        /// </summary>
        /// <param name="assembly">アセンブリ</param>
        /// <param name="nameSpaceName">名前空間</param>
        /// <returns></returns>
        public static Type[] ListTypeInNameSpace(Assembly assembly, string nameSpaceName)
        {
            List<Type> types = new List<Type>();
            // Keeps types whose namespace matches exactly and whose direct base class is named
            // "BaseAction", in any namespace; classes deriving from it indirectly are left out.
            if (!IsNullOrEmpty(assembly))
            {
                foreach (Type type in assembly.GetTypes())
                {
                    // 名前空間及び型をチェック
                    if (string.Equals(type.Namespace, nameSpaceName) &&
                        type.BaseType != null &&
                        type.BaseType.Name.Equals("BaseAction"))
                    {
                        types.Add(type);
                    }
                }
            }
            return types.ToArray();
        }

        /// <summary>
        /// 月を表す文字列から01形式の数字に変換して返します。
        /// </summary>
        /// <param name="monthString"></param>
        /// <returns></returns>
        public static int GetMonthFromString(string monthString)
        {
            string[] cultureMonth = {"Jan", "Feb", "Mar", "Apr", "May", "Jun",
                "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

            int month = 0;
            // The comparison ignores case, so "mar" gives 3; an unknown string leaves month at 0.
            for (int i = 0; i< cultureMonth.Length; i++)
            {
                if (String.Compare(cultureMonth[i], monthString, true) == 0)
                {
                    month = i + 1;
                    break;
                }
            }
            return month;
        }

        /// <summary>
        /// 月を1～12で指定して略名の月を返します。
        /// </summary>
        /// <returns></returns>
        public static string GetMonthString(int month)
        {
            string[] cultureMonth = {"Jan", "Feb", "Mar", "Apr", "May", "Jun",
                "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            // Turns the 1-based month into an array index: 12 becomes 11, giving "Dec", while 0 or
            // 13 falls outside the range and returns null.
            month--;
            if (month >= 0 && month < cultureMonth.Length)
            {
                return cultureMonth[month];
            }
            return null;
        }

        /// <summary>
        /// オブジェクトを指定した型に変換置します。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T Convert<T>(object value)
        {
            return (T)Convert(value, typeof(T));
        }

        /// <summary>
        /// オブジェクトを指定した型に変換置します。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static object Convert(object value, Type type)
        {
            // Enums are parsed from the value's text, so either a name or a numeric string works;
            // other types go through ChangeType, so Convert<int>("42") gives 42.
            if (type.IsEnum)
            {
                return Enum.Parse(type, value.ToString());
            }
            return System.Convert.ChangeType(value, type);
        }

        /// <summary>
        /// 文字列を指定した長さで分割して返します。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public static string[] SplitByLength(string value, int maxLength)
        {
            if(value != null)
            {
                List<string> list = new List<string>();
                // Cuts fixed-size pieces from the front: "abcdefg" with 3 gives "abc", "def", "g",
                // and "abcdef" gives just "abc", "def". A non-empty value needs a maxLength of at
                // least 1.
                while(value.Length > maxLength)
                {
                    list.Add(value.Substring(0, maxLength));
                    value = value.Substring(maxLength);
                }
                // The remainder is always added, so an empty string yields one empty piece while
                // null yields an empty array.
                list.Add(value);
                return list.ToArray();
            }
            return new string[0];
        }
    }
}
