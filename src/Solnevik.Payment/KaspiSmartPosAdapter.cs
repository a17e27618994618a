/*
 * Drives a Kaspi smart POS terminal over HTTPS on the local network, behind the payment-terminal
 * adapter interface. The constructor checks the endpoint and builds an HttpClient whose handler
 * dials the stored IPv4 address directly, while the request URI carries the kaspipos.kz name.
 * Every call goes through Request, which sends one GET under v2/ and unwraps the data element.
 * Refresh renews tokens through Request, and GetStatus confirms the terminal identity before
 * status and reconcile calls. Each new connection value is handed to the persist callback, and
 * ValidateResult and ValidateRefundResult check bank receipts against the intent and the bound
 * terminal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Solnevik.Payment;

[SuppressMessage("Reliability", "CA2000", Justification = "HttpClient/SocketsHttpHandler lifetime is owned by Dispose.")]
public sealed class KaspiSmartPosAdapter : IPaymentTerminalAdapter, IDisposable
{
    private readonly HttpClient client;
    private readonly Func<TerminalConnection,Task> persist;
    /// <summary>
    /// Replaced through with-expressions rather than edited; Connect, Refresh and GetStatus pass
    /// each new value to persist.
    /// </summary>
    private TerminalConnection connection;
    public bool CanCancel => false;
    public KaspiSmartPosAdapter(TerminalConnection connection, Func<TerminalConnection,Task> persist, HttpMessageHandler? testTransport = null)
    {
        this.connection=connection; this.persist=persist;
        // Validation runs before Parse, so Parse only sees a private IPv4 address. The subnet
        // check is skipped when a test transport is supplied.
        ValidateEndpoint(connection.Address,connection.DnsName);
        IPAddress address=IPAddress.Parse(connection.Address);
        if(testTransport is null && !OnLocalNetwork(address)) throw new InvalidDataException("Терминал и касса должны быть в одной локальной сети");
        HttpMessageHandler transport=testTransport ?? CreateTransport(connection);
        // Port 8080 must match the ConnectCallback check, which rejects any other port;
        // MaxResponseContentBufferSize caps a buffered response at 65536 bytes.
        client=new(transport){ BaseAddress=new Uri($"https://{connection.DnsName}:8080/"), Timeout=TimeSpan.FromSeconds(60), MaxResponseContentBufferSize=65536};
    }
    internal static SocketsHttpHandler CreateTransport(TerminalConnection connection, Func<CancellationToken,ValueTask<Stream>>? testConnect = null)
    {
        // Remembers which requests have already opened a connection; weak keys let entries go away
        // with their request messages.
        ConditionalWeakTable<HttpRequestMessage,object> attempts=new();
        return new()
        {
            AllowAutoRedirect=false,UseProxy=false,ConnectTimeout=TimeSpan.FromSeconds(8),
            PooledConnectionLifetime=TimeSpan.Zero,
            ConnectCallback=async (context,token)=>
            {
                // A second connect attempt for the same initial request is refused, so one request
                // never reaches the terminal twice; a host or port other than the configured
                // terminal is refused too.
                if(context.DnsEndPoint.Host!=connection.DnsName || context.DnsEndPoint.Port!=8080 || !attempts.TryAdd(context.InitialRequestMessage,new object()))
                    throw new IOException("Повторная отправка запроса Kaspi запрещена");
                if(testConnect is not null) return await testConnect(token);
                // Dials the stored IP instead of resolving the DNS name; the NetworkStream owns
                // the socket, and the socket is disposed here only when connecting fails.
                Socket socket=new(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                try { await socket.ConnectAsync(IPAddress.Parse(connection.Address),8080,token); return new NetworkStream(socket,ownsSocket:true); }
                catch { socket.Dispose(); throw; }
            }
        };
    }
    public static void ValidateEndpoint(string address, string dns)
    {
        if(!IPAddress.TryParse(address,out IPAddress? ip) || ip.AddressFamily!=AddressFamily.InterNetwork) throw new InvalidDataException("Укажите локальный IPv4 терминала");
        byte[] octets=ip.GetAddressBytes();
        bool privateAddress=octets[0]==10 || (octets[0]==172 && octets[1]>=16 && octets[1]<=31) || (octets[0]==192 && octets[1]==168);
        if(!privateAddress || octets[3] is 0 or 255) throw new InvalidDataException("Терминал должен находиться в защищённой локальной сети");
        // Lowercase only: a label of 1 to 63 letters, digits or inner hyphens before .kaspipos.kz,
        // so KASSA1.kaspipos.kz fails.
        if(!Regex.IsMatch(dns,@"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.kaspipos\.kz$",RegexOptions.CultureInvariant))
            throw new InvalidDataException("Укажите DNS-имя терминала вида kassa1.kaspipos.kz");
    }
    private static bool OnLocalNetwork(IPAddress target)
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n=>n.OperationalStatus==OperationalStatus.Up && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .SelectMany(n=>n.GetIPProperties().UnicastAddresses)
            .Any(a=>a.Address.AddressFamily==AddressFamily.InterNetwork && !a.Address.Equals(target)
                && a.Address.GetAddressBytes().Zip(a.IPv4Mask.GetAddressBytes(),(ip,mask)=>(byte)(ip&mask)).SequenceEqual(target.GetAddressBytes().Zip(a.IPv4Mask.GetAddressBytes(),(ip,mask)=>(byte)(ip&mask))));

    /// <summary>
    /// Returns a clone of the data element so it outlives the disposed JsonDocument; renewed limits
    /// the token-renewal retry to a single pass.
    /// </summary>
    private async Task<JsonElement> Request(string path, Dictionary<string,string>? query, bool auth, CancellationToken token, bool renewed = false)
    {
        // Keys and values are escaped; a null query adds no question mark.
        string queryString=query is null ? "" : "?"+string.Join('&',query.Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value)));
        using HttpRequestMessage request=new(HttpMethod.Get,$"v2/{path}{queryString}"){ Version=HttpVersion.Version11, VersionPolicy=HttpVersionPolicy.RequestVersionExact};
        request.Headers.ConnectionClose=true;
        if(auth)
        {
            request.Headers.Add("accesstoken",connection.Tokens.AccessToken);
            // Only the status call carries the terminalId header.
            if(path=="status") request.Headers.Add("terminalId",connection.Identity.TerminalId);
        }
        using HttpResponseMessage response=await client.SendAsync(request,token);
        // Only deviceinfo and status are retried after a forced token refresh; payment, refund and
        // any other path reach the error below on 401 or 403 and are not resent.
        if(!renewed && auth && path is "deviceinfo" or "status" && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { await Refresh(token, true); return await Request(path, query, auth, token, true); }
        if(!response.IsSuccessStatusCode) throw new IOException(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "Доступ Kaspi истёк. Проверьте подключение; повторная оплата не отправлена." : "Kaspi не подтвердил запрос. Проверьте исходную операцию.");
        using JsonDocument doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        JsonElement root=doc.RootElement;
        // An HTTP success can still carry a non-zero statusCode, which is treated as a failure.
        if(root.GetProperty("statusCode").GetInt32()!=0) throw new IOException("Kaspi не подтвердил запрос. Проверьте исходную операцию.");
        return root.GetProperty("data").Clone();
    }
    private async Task Refresh(CancellationToken token, bool force = false)
    {
        // The expiry string has no offset and is read as UTC+5: an expiry of 12:00:00 is 07:00
        // UTC, so without force, renewal starts at 06:55 UTC.
        if(!DateTime.TryParseExact(connection.Tokens.ExpirationDate,"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime exp)) throw new InvalidDataException("Повторно подключите Kaspi: неверный срок доступа");
        if(!force && new DateTimeOffset(exp,TimeSpan.FromHours(5))>DateTimeOffset.UtcNow.AddMinutes(5)) return;
        // The renewal call is unauthenticated and sends the cashier name plus the refresh token.
        JsonElement data=await Request("revoke",new(){["name"]=connection.CashierName,["refreshToken"]=connection.Tokens.RefreshToken},false,token);
        connection=connection with{Tokens=data.Deserialize<TerminalTokens>(PaymentJson.Options)}; await persist(connection);
    }
    public async Task<TerminalConnection> Connect(TerminalConnection candidate, CancellationToken token)
    {
        // Tokens are stored on connection before GetStatus because Request reads them from there;
        // the candidate's Identity is what GetStatus compares the device against.
        JsonElement tokens=await Request("register",new(){["name"]=candidate.CashierName},false,token);
        connection=candidate with{Tokens=tokens.Deserialize<TerminalTokens>(PaymentJson.Options)}; await persist(connection);
        TerminalIdentity identity=await GetStatus(token); connection=connection with{Identity=identity}; await persist(connection);
        return connection;
    }
    public async Task<TerminalIdentity> GetStatus(CancellationToken token)
    {
        // Refresh runs first so the deviceinfo call goes out with a token that is not within five
        // minutes of expiry.
        await Refresh(token); JsonElement data=await Request("deviceinfo",null,true,token);
        TerminalIdentity identity=data.Deserialize<TerminalIdentity>(PaymentJson.Options)!;
        if(string.IsNullOrWhiteSpace(identity.TerminalId) || string.IsNullOrWhiteSpace(identity.SerialNum)) throw new InvalidDataException("Kaspi не подтвердил устройство");
        // An empty stored TerminalId, as on first connect, accepts any device; otherwise both ids
        // must match.
        if(connection.Identity.TerminalId.Length>0 && (identity.TerminalId!=connection.Identity.TerminalId || identity.SerialNum!=connection.Identity.SerialNum))
            throw new InvalidDataException("Обнаружен другой терминал. Оплата заблокирована.");
        connection=connection with{VerifiedAt=DateTimeOffset.UtcNow}; await persist(connection); return identity;
    }
    private static TerminalResult Result(JsonElement data) => data.Deserialize<TerminalResult>(PaymentJson.Options)??throw new InvalidDataException("Неверный ответ Kaspi");
    public async Task<TerminalResult> StartPayment(long amountMinor, CancellationToken token)
    {
        // Amount guarantees a multiple of 100, so dividing by 100 is exact: 150000 becomes "1500".
        PaymentJson.Amount(amountMinor);
        Dictionary<string,string> query=new(){["amount"]=(amountMinor/100).ToString(CultureInfo.InvariantCulture)};
        return Result(await Request("payment",query,true,token));
    }
    public async Task<TerminalResult> GetPaymentStatus(string processId, CancellationToken token)
    { await GetStatus(token); return Result(await Request("status",new(){["processId"]=processId},true,token)); }
    public async Task<TerminalResult> ReconcilePayment(string processId, CancellationToken token)
    { await GetStatus(token); return Result(await Request("actualize",new(){["processId"]=processId},true,token)); }
    /// <summary>
    /// Matches CanCancel being false: the operator cancels on the device and the result is queried
    /// afterwards.
    /// </summary>
    public Task CancelPayment(string processId, CancellationToken token) => throw new NotSupportedException("Отмените операцию на Kaspi, затем проверьте результат");
    public async Task<TerminalResult> RefundPayment(long amountMinor, TerminalResult original, CancellationToken token)
    {
        PaymentJson.Amount(amountMinor);
        // Card refunds are addressed by rrn, QR and alaqan ones by orderNumber; a missing key
        // throws KeyNotFoundException from the indexer.
        Dictionary<string,string> cheque=original.ChequeInfo ?? throw new InvalidDataException("Нет исходной банковской операции");
        string method=cheque["method"]; if(method is not ("qr" or "card" or "alaqan")) throw new InvalidDataException("Способ возврата не поддерживается");
        string id=cheque[method=="card"?"rrn":"orderNumber"];
        return Result(await Request("refund",new(){["amount"]=(amountMinor/100).ToString(CultureInfo.InvariantCulture),["method"]=method,["transactionId"]=id},true,token));
    }
    public Task Disconnect(CancellationToken token) => Task.CompletedTask;
    public void Dispose() => client.Dispose();
    public void ValidateRefundResult(TerminalResult original, TerminalResult result)
    {
        // Compares only the payment method of the two receipts.
        if(original.ChequeInfo is null || result.ChequeInfo is null || original.ChequeInfo["method"]!=result.ChequeInfo["method"])
            throw new InvalidDataException("Банк подтвердил возврат другим способом. Требуется проверка исходной операции.");
    }
    public void ValidateResult(TerminalIntent intent, TerminalResult result)
    {
        Dictionary<string,string> cheque=result.ChequeInfo ?? throw new InvalidDataException("Нет банковских реквизитов");
        // Each listed key must be present and non-blank before any of them is read by index below.
        foreach(string required in new[]{"terminalId","bin","storeName","city","address","date","status","method","amount"})
            if(!cheque.TryGetValue(required,out string? value) || string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Неполные банковские реквизиты");
        // type is optional but, when present, must equal the intent kind; && binds tighter than
        // ||, so it groups with TryGetValue.
        if(cheque["terminalId"]!=connection.Identity.TerminalId || cheque.TryGetValue("type",out string? type) && type!=intent.Kind || string.IsNullOrWhiteSpace(result.TransactionId))
            throw new InvalidDataException("Операция относится к другому терминалу");
        // The amount text loses whitespace and currency markers, is parsed as whole tenge and
        // scaled by 100 with overflow checking; refunds must be negative, so "-1 500 ₸" gives
        // -150000 against a refund intent of 150000.
        if(!long.TryParse(Regex.Replace(cheque["amount"],@"\s|₸|тенге|T",""),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out long tenge) || checked(tenge*100)!=(intent.Kind=="refund"?-intent.AmountMinor:intent.AmountMinor))
            throw new InvalidDataException("Банк подтвердил другую сумму");
        // An unknown method throws from inside the conditional expression.
        string method=cheque["method"]; string idName=method=="card" ? "rrn" : method is "qr" or "alaqan" ? "orderNumber" : throw new InvalidDataException("Неизвестный способ оплаты");
        if(!cheque.TryGetValue(idName,out string? reference) || reference!=result.TransactionId) throw new InvalidDataException("Нет номера исходной банковской операции");
        // For card results only the presence of these keys is checked, not their values.
        if(method=="card" && (!cheque.ContainsKey("cardMask") || !cheque.ContainsKey("authorizationCode"))) throw new InvalidDataException("Нет карточных реквизитов");
    }
}
