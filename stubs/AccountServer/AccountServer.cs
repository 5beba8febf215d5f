// Stand-in for the account service: the HTTP side. One HttpListener on 127.0.0.1; requests are answered
// one at a time, so the store needs no other locking. Every answer is JSON: the route's reply, or
// {message, error} with a 4xx status. Each request is logged to standard output as "METHOD path status".
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LabScavs;
using UnityEngine;

namespace AccountService
{
    public sealed class AccountServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        public AccountStore Store { get; }
        public string Url { get; }

        private AccountServer(int port, string key)
        {
            // The game's data are loaded once here, before any request thread touches them.
            _ = CharacterBalance.Current;
            _ = EquipmentGeneration.Current;
            Store = new AccountStore(key);
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "Account service stand-in" };
            thread.Start();
        }

        /// <summary>
        /// Listens at once; the battle service key guards the internal routes.
        /// </summary>
        public static AccountServer Start(int port, string key) => new AccountServer(port, key);

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException || error is InvalidOperationException) { return; }
                try { Answer(context); }
                catch (Exception error) when (error is HttpListenerException || error is IOException) { }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string header = request.Headers["Authorization"] ?? "";
            string bearer = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
            int status;
            string reply;
            try
            {
                reply = Store.Route(request.HttpMethod, request.Url.AbsolutePath, bearer, body);
                status = 200;
            }
            catch (ServiceError error)
            {
                status = error.Status;
                reply = JsonUtility.ToJson(new AccountFailure { message = error.Message, error = error.Code });
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("ACCOUNT_STANDIN_FAILURE " + request.HttpMethod + " " + request.Url.AbsolutePath + ": " + error);
                status = 500;
                reply = JsonUtility.ToJson(new AccountFailure { message = "账号服务内部错误。", error = "internal" });
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " " + status);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
            thread.Join(2000);
        }
    }

    /// <summary>
    /// A refusal: the status and the {message, error} body the game shows.
    /// </summary>
    public sealed class ServiceError : Exception
    {
        public int Status { get; }
        public string Code { get; }
        public ServiceError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }
}
