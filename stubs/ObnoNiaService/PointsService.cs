// Working replacement of the ObnoNia points service, for runs and tests on this machine: an
// HttpListener on loopback that keeps members, balances, redemptions and refunds in memory, loaded
// from members.json beside it. Errors answer a non-2xx status with the lq_error_* headers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ObnoNia.PointsServiceReplacement
{
    public class PointsService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly List<JObject> members;
        private readonly Dictionary<string, Redemption> redemptions = new Dictionary<string, Redemption>();
        private int lastId;

        private class Redemption
        {
            public string ReturnsNumber;
            public long PointsLeft;
        }

        private class ServiceError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public readonly string Type;

            public ServiceError(int status, string code, string description, string type) : base(description)
            {
                Status = status;
                Code = code;
                Type = type;
            }
        }

        /// <summary>Loads members.json from the program's folder and listens on baseAddress.</summary>
        public PointsService(string baseAddress)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "members.json")));
            apiKey = (string)data["apiKey"];
            members = data["members"].Children<JObject>().ToList();
            listener.Prefixes.Add(baseAddress);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                var response = context.Response;
                try
                {
                    var body = Encoding.UTF8.GetBytes(Answer(context.Request).ToString());
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                catch (ServiceError error)
                {
                    response.StatusCode = error.Status;
                    response.AddHeader("lq_error_code", error.Code);
                    response.AddHeader("lq_error_code_description", error.Message);
                    response.AddHeader("lq_error_type", error.Type);
                }
                response.Close();
            }
        }

        private JObject Answer(HttpListenerRequest request)
        {
            if (request.Headers["apikey"] != apiKey)
            {
                throw new ServiceError(401, "108", "INVALID_API_KEY", "AUTHENTICATION");
            }
            var path = request.Url.AbsolutePath;
            var refunds = Regex.Match(path, "^/v1/participants/([^/]+)/refunds$");
            if (request.HttpMethod == "GET" && path == "/v1/profile")
            {
                var profile = (JObject)MemberByAuthKey(request).DeepClone();
                profile.Remove("authKey");
                return profile;
            }
            if (request.HttpMethod == "GET" && path == "/v1/points")
            {
                return new JObject { ["pointsBalance"] = MemberByAuthKey(request)["pointsBalance"] };
            }
            if (request.HttpMethod == "POST" && path == "/v1/redemptions")
            {
                return Redeem(MemberByAuthKey(request), ReadBody(request));
            }
            if (request.HttpMethod == "POST" && refunds.Success)
            {
                var returnsNumber = refunds.Groups[1].Value;
                var member = members.FirstOrDefault(m => (string)m["returnsNumber"] == returnsNumber)
                    ?? throw new ServiceError(404, "203", "MEMBER_NOT_FOUND", "PARTICIPANT");
                return Refund(member, ReadBody(request));
            }
            throw new ServiceError(404, "404", "RESOURCE_NOT_FOUND", "REQUEST");
        }

        private JObject MemberByAuthKey(HttpListenerRequest request)
        {
            return members.FirstOrDefault(m => (string)m["authKey"] == request.Headers["LQ_AUTH_KEY"])
                ?? throw new ServiceError(404, "203", "MEMBER_NOT_FOUND", "PARTICIPANT");
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        private static long PositivePoints(JObject body)
        {
            var points = (long?)body["numberOfPoints"] ?? 0;
            if (points <= 0)
            {
                throw new ServiceError(400, "119", "NUMBER_OF_POINTS_MUST_BE_POSITIVE", "VALIDATION");
            }
            return points;
        }

        private JObject Redeem(JObject member, JObject body)
        {
            var points = PositivePoints(body);
            if (points > (long)member["pointsBalance"])
            {
                throw new ServiceError(422, "10002", "INSUFFICIENT_POINTS_BALANCE", "BUSINESS");
            }
            member["pointsBalance"] = (long)member["pointsBalance"] - points;
            var id = "RDM-" + ++lastId;
            redemptions[id] = new Redemption { ReturnsNumber = (string)member["returnsNumber"], PointsLeft = points };
            return new JObject { ["id"] = id };
        }

        private JObject Refund(JObject member, JObject body)
        {
            var points = PositivePoints(body);
            var redemptionId = (string)body["pointsBankTransactionId"]?["id"] ?? "";
            if (!redemptions.TryGetValue(redemptionId, out var redemption) ||
                redemption.ReturnsNumber != (string)member["returnsNumber"])
            {
                throw new ServiceError(404, "10001", "POINTS_BANK_TRANSACTION_ID_IS_NOT_FOUND", "BUSINESS");
            }
            if (points > redemption.PointsLeft)
            {
                throw new ServiceError(422, "10002", "REFUND_EXCEEDS_REDEMPTION", "BUSINESS");
            }
            redemption.PointsLeft -= points;
            member["pointsBalance"] = (long)member["pointsBalance"] + points;
            return new JObject { ["id"] = "RFD-" + ++lastId };
        }
    }
}
