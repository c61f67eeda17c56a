/*
 * Cuts the text between two marker strings out of an HTML page and strips its tags and line
 * breaks. Both cut methods return the literal string "Null" when a marker is not found.
 */
using System;
using System.Text.RegularExpressions;

public class ParseHtml
{
 

	public ParseHtml()
	{
	}

    /// <summary>
    /// 处理获取到的内容，返回我们所需要的部分
    /// </summary>
    /// <param name="html">处理前的html</param>
    /// <param name="startStr">html内容所在的起始字符</param>
    /// <param name="endStr">html内容所在的结束字符</param>
    /// <returns>处理后的html</returns>
    public static string GetContent(string html, string startStr, string endStr)
    {
        // startStr must occur in the text and endStr must occur after it; else the result is "Null".
        int startIndex = html.IndexOf(startStr);
        if (startIndex != -1)
        {
            int newstartIndex = startIndex + startStr.Length;
            int endIndex = html.IndexOf(endStr, newstartIndex);
            if (endIndex == -1) return "Null";

            string htmlStr = html.Substring(newstartIndex, endIndex - newstartIndex);
            return ParseHtml .StripHT(htmlStr) ;
        }
        return "Null";
    }


    public static string GetContent_wlfy(string html, string startStr, string endStr)
	{
        int startIndex = html.IndexOf(startStr);
        if (startIndex != -1)
        {
            // Unlike GetContent, the slice begins at startStr itself, and endStr is searched from
            // there. For "<td>5</td>" with markers "<td>" and "</td>" the slice is "<td>5", which
            // StripHT turns into "5".
            int newstartIndex = startIndex;
            int endIndex = html.IndexOf(endStr, newstartIndex);
            if (endIndex == -1) return "Null";

            string htmlStr = html.Substring(newstartIndex, endIndex - newstartIndex);
            return ParseHtml .StripHT(htmlStr) ;
        }
        return "Null";
	}



    public static string StripHT(string strHtml)
    {
        // The lazy match removes each tag within one line; a tag broken by a line break, like
        // "<p\n>", is not matched, and once the breaks are removed it stays as "<p>".
        Regex objRegExp = new Regex("<.+?>", RegexOptions.IgnoreCase);

        string strOutput = objRegExp.Replace(strHtml, "");
        strOutput = strOutput.Replace("\r", "");
        strOutput = strOutput.Replace("\n", "");
        return strOutput;
    }
}
