// Stand-in for the upload and legal-terms server that TaasUser and TaasUploader talk to, which
// these machines can't reach. It serves one user on 127.0.0.1, keeps the legal agreement in
// memory and stores finished uploads in a folder.
//
//   TaasServer PORT USER PASSWORD UPLOAD_FOLDER [LEGAL_VERSION]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

static class TaasServer
{
    class Transaction
    {
        public string FileName;
        public long Size;
        public SortedDictionary<int, byte[]> Chunks = new SortedDictionary<int, byte[]>();
    }

    static string User, Password, UploadFolder;
    static int LegalVersion;
    static int AgreedVersion;
    static readonly HashSet<string> Sessions = new HashSet<string>();
    static readonly Dictionary<string, Transaction> Transactions = new Dictionary<string, Transaction>();

    static void Main(string[] args)
    {
        User = args[1];
        Password = args[2];
        UploadFolder = Directory.CreateDirectory(args[3]).FullName;
        LegalVersion = args.Length > 4 ? int.Parse(args[4]) : 1;

        HttpListener listener = new HttpListener();
        string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("Listening on " + prefix);

        // One request at a time, so the state needs no lock.
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            int status = 200;
            string answer;
            try
            {
                answer = Handle(context.Request, context.Response, ref status);
            }
            catch (Exception ex)
            {
                status = 400;
                answer = ex.Message;
            }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static string Handle(HttpListenerRequest request, HttpListenerResponse response, ref int status)
    {
        var query = request.QueryString;
        byte[] data;
        using (MemoryStream body = new MemoryStream())
        {
            request.InputStream.CopyTo(body);
            data = body.ToArray();
        }

        // Sign-in takes the user and password from a form body only.
        var form = request.ContentType == "application/x-www-form-urlencoded"
            ? HttpUtility.ParseQueryString(Encoding.UTF8.GetString(data)) : new System.Collections.Specialized.NameValueCollection();
        if (form["taasObrotroUser"] != null || form["taasObrotroPassword"] != null)
        {
            if (form["taasObrotroUser"] != User || form["taasObrotroPassword"] != Password)
                return Unauthorized(ref status);
            string session = Guid.NewGuid().ToString();
            Sessions.Add(session);
            response.Headers.Add("Set-Cookie", "taasSession=" + session + "; Path=/");
        }
        else if (request.Cookies["taasSession"] == null || !Sessions.Contains(request.Cookies["taasSession"].Value))
        {
            return Unauthorized(ref status);
        }

        switch (request.Url.AbsolutePath)
        {
            case "/legal":
                return "version=" + LegalVersion + "\n" + LegalTerms(query["format"]);
            case "/legal/getagree":
                return "agreedVersion=" + AgreedVersion;
            case "/legal/setagree":
                if (query["version"] != LegalVersion.ToString())
                    throw new ArgumentException("Not the current version of the legal terms.");
                AgreedVersion = query["agree"] == "yes" ? LegalVersion : 0;
                return "agreedVersion=" + AgreedVersion;
            case "/api/uploads/":
                return CompactUpload(data);
            case "/upload/":
                return Upload(query, data);
            default:
                status = 404;
                return "Not found";
        }
    }

    static string Unauthorized(ref int status)
    {
        status = 401;
        return "Unauthorized";
    }

    static string LegalTerms(string format)
    {
        const string terms = "Uploaded files are used to diagnose the reported problem only.";
        if (format == "text")
            return terms;
        if (format == "html")
            return "<p>" + terms + "</p>";
        throw new ArgumentException("Unknown format: " + format);
    }

    static string CompactUpload(byte[] data)
    {
        XElement request = XElement.Parse(Encoding.UTF8.GetString(data));
        XElement manifest = request.Element("UploadManifest");
        XElement chunk = request.Element("UploadChunk");
        byte[] file = Convert.FromBase64String(chunk.Element("data").Value);
        Store(manifest.Element("filename").Value, file, long.Parse(manifest.Element("size").Value), chunk.Element("verification").Value);
        return "<UploadResponse><uuid>" + Guid.NewGuid() + "</uuid></UploadResponse>";
    }

    static string Upload(System.Collections.Specialized.NameValueCollection query, byte[] data)
    {
        string tid = query["tid"];
        if (tid == null)
        {
            // Init
            tid = Guid.NewGuid().ToString();
            Transactions[tid] = new Transaction { FileName = query["fn"], Size = long.Parse(query["bytes"]) };
            return "Ok tid=" + tid;
        }

        if (!Transactions.TryGetValue(tid, out Transaction transaction))
            throw new ArgumentException("Unknown transaction: " + tid);

        if (query["idx"] != null)
        {
            // Chunk
            if (Md5(data) != query["v"])
                throw new ArgumentException("Bad checksum of chunk " + query["idx"]);
            transaction.Chunks[int.Parse(query["idx"])] = data;
        }
        else if (query["v"] != null)
        {
            // Final
            Store(transaction.FileName, transaction.Chunks.Values.SelectMany(c => c).ToArray(), transaction.Size, query["v"]);
            Transactions.Remove(tid);
        }
        else
        {
            // Kill
            Transactions.Remove(tid);
        }
        return "Ok";
    }

    static void Store(string fileName, byte[] file, long size, string md5)
    {
        if (file.Length != size || Md5(file) != md5)
            throw new ArgumentException("The file's size or checksum doesn't match.");
        File.WriteAllBytes(Path.Combine(UploadFolder, Path.GetFileName(fileName)), file);
    }

    static string Md5(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
            return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
    }
}
