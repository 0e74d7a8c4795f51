// Stand-in for the POS web service, which can't be had here: keeps accounts in memory.
// Usage: mono PosWebService.exe URL KEY
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;

class PosWebService
{
    static void Main(string[] args)
    {
        HttpListener objListener = new HttpListener();
        objListener.Prefixes.Add(args[0]);
        objListener.Start();
        int iAccountID = 1000;
        while (true)
        {
            HttpListenerContext objContext = objListener.GetContext();
            XElement objAccount = XElement.Load(objContext.Request.InputStream);
            string sReply = "";
            if ((string)objAccount.Element("ApplicationKey") == args[1])
            {
                sReply = (++iAccountID).ToString();
                Console.WriteLine("{0} {1} {2} {3}", sReply, (string)objAccount.Element("MemberID"), (string)objAccount.Element("Name"), (string)objAccount.Element("DiscountTemplateSourceID"));
            }
            else
            {
                objContext.Response.StatusCode = 401;
            }
            using (StreamWriter objWriter = new StreamWriter(objContext.Response.OutputStream))
            {
                objWriter.Write(sReply);
            }
        }
    }
}
