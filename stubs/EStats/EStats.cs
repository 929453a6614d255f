// Stand-in for the maker's statistics/feedback service client (EStats), called by Plugin.sendStats and FeedbackForm.
// Nothing leaves the machine: GetKey makes a new installation key, Send appends everything it would send as one JSON
// line to the file named by the app setting "EStatsLog" (default: estats.log in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Configuration;
using System.Web.Script.Serialization;

/// <summary>
/// Each Send overload calls write once and passes null for whatever it was not given, so the unused
/// fields still appear in every record. GetKey ignores its argument and returns a new random GUID
/// on each call. The three constructor numbers appear only as "args" in each record.
/// </summary>
public class EStats
{
    private readonly int[] args;

    public string Installation_name { get; set; }
    public int Client_total_count { get; set; }
    public int Client_solveren_count { get; set; }
    public int Server_count { get; set; }
    public string Plugin_version { get; set; }

    public EStats(int arg1, int arg2, int arg3)
    {
        this.args = new int[] { arg1, arg2, arg3 };
    }

    public string GetKey(string installation)
    {
        return Guid.NewGuid().ToString();
    }

    public void Send(string key, Product[] products, eraLicense[] licenses) { this.write(key, products, licenses, null); }
    public void Send(string key, Product[] products) { this.write(key, products, null, null); }
    public void Send(string key, eraLicense[] licenses) { this.write(key, null, licenses, null); }
    public void Send(string key) { this.write(key, null, null, null); }
    public void Send(string key, Message[] messages) { this.write(key, null, null, messages); }

    private void write(string key, Product[] products, eraLicense[] licenses, Message[] messages)
    {
        var record = new Dictionary<string, object> {
            { "time", DateTime.UtcNow.ToString("o") },
            { "key", key },
            { "args", this.args },
            { "Installation_name", this.Installation_name },
            { "Client_total_count", this.Client_total_count },
            { "Client_solveren_count", this.Client_solveren_count },
            { "Server_count", this.Server_count },
            { "Plugin_version", this.Plugin_version },
            { "products", products },
            { "licenses", licenses },
            { "messages", messages }
        };
        string path = WebConfigurationManager.AppSettings["EStatsLog"];
        if (string.IsNullOrEmpty(path)) {
            path = Path.Combine(Path.GetTempPath(), "estats.log");
        }
        File.AppendAllText(path, new JavaScriptSerializer().Serialize(record) + Environment.NewLine);
    }

    public class Product
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public int Arg { get; set; }

        public Product(string name, int count, int arg)
        {
            this.Name = name;
            this.Count = count;
            this.Arg = arg;
        }
    }

    public class eraLicense
    {
        public string LicensedTo { get; set; }
        public string PartnerId { get; set; }
        public string Product { get; set; }
        public string Expires { get; set; }
        public int Clients { get; set; }

        public eraLicense(string licensedTo, string partnerId, string product, string expires, int clients)
        {
            this.LicensedTo = licensedTo;
            this.PartnerId = partnerId;
            this.Product = product;
            this.Expires = expires;
            this.Clients = clients;
        }
    }

    public class Message
    {
        public enum Message_Type { Feedback, Request, Issue }

        public string Type { get; set; }
        public string Text { get; set; }
        public string Subject { get; set; }
        public string ContactName { get; set; }
        public string ContactNumber { get; set; }
        public string ContactEmail { get; set; }

        public Message(Message_Type type, string message, string subject, string contactName, string contactNumber, string contactEmail)
        {
            this.Type = type.ToString();
            this.Text = message;
            this.Subject = subject;
            this.ContactName = contactName;
            this.ContactNumber = contactNumber;
            this.ContactEmail = contactEmail;
        }
    }
}
