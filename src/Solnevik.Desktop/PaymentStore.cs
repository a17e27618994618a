/*
 * Stores the payment-terminal journal, terminal connections and per-shop-device default
 * connections as one JSON state, encrypted with DPAPI for the current Windows user. Every query
 * decrypts the whole file, and every change loads it, edits a copy of the record and saves it back
 * through a temp-file replace. A P-256 key, created once beside the journal, signs exported
 * operations so that Recover accepts only proofs this same store produced.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Solnevik.Payment;

namespace Solnevik.Desktop;

internal sealed class PaymentStore : ITerminalJournal
{
    private readonly string file;
    /// <summary>
    /// Extra DPAPI entropy shared by the journal and the key file; changing it makes existing files
    /// undecryptable.
    /// </summary>
    private static readonly byte[] entropy = "Solnevik.Payment.v1"u8.ToArray();
    public PaymentStore(string directory)
    {
        Directory.CreateDirectory(Path.Combine(directory,"Payments"));
        file=Path.Combine(directory,"Payments","journal.dpapi");
    }
    /// <summary>
    /// Holding the returned stream blocks any other open of the lock file, so callers keep it in a
    /// using around a read-modify-write; Write and SaveConnection do not take it themselves.
    /// </summary>
    public IDisposable Lock()
        => new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    internal sealed record State(
        TerminalConnection[] Connections,
        TerminalOperation[] Operations,
        Dictionary<string,string> Defaults);
    /// <summary>
    /// A missing file means an empty journal, but an undecryptable file or a JSON null throws
    /// instead of falling back to an empty state.
    /// </summary>
    private State Load()
    {
        if(!File.Exists(file))
            return new State([],[],new());
        var data=ProtectedData.Unprotect(
            File.ReadAllBytes(file),entropy,DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<State>(data,PaymentJson.Options)
            ??throw new InvalidDataException(
                "Журнал Kaspi повреждён. Сохраните файлы и обратитесь к владельцу. Повторная оплата запрещена.");
    }
    private void Save(State state)
    {
        var bytes=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state,PaymentJson.Options),
            entropy,DataProtectionScope.CurrentUser);
        // The data goes to a uniquely named temp file flushed to disk, the old journal is copied
        // to .previous, and only then is the journal replaced; if the move never ran, the finally
        // deletes the temp file.
        var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {stream.Write(bytes);stream.Flush(true);}
            if(File.Exists(file))File.Copy(file,file+".previous",true);
            File.Move(temp,file,true);
        }
        finally{ if(File.Exists(temp)) File.Delete(temp); }
    }
    public IReadOnlyList<TerminalOperation> Read() => Load().Operations;
    public void Write(TerminalOperation operation)
    {
        var state=Load();
        // Drops any entry with the same intent Id and appends the new one, so each intent appears
        // at most once, which the SingleOrDefault in Recover relies on.
        Save(state with{Operations=[.. state.Operations
            .Where(o=>o.Intent.Id!=operation.Intent.Id),operation]});
    }
    internal TerminalConnection[] Connections(string shop,string device)
        =>Load().Connections.Where(c=>c.ShopId==shop&&c.DeviceId==device).ToArray();
    internal void SaveConnection(TerminalConnection connection)
    {
        var state=Load();
        // An empty TerminalId is never treated as taken; a non-empty one may belong to only one
        // connection Id.
        if(state.Connections.Any(c=>c.Identity.TerminalId.Length>0
           &&c.Identity.TerminalId==connection.Identity.TerminalId&&c.Id!=connection.Id))
            throw new InvalidDataException("Это устройство уже подключено к другой кассе");
        Save(state with{Connections=[.. state.Connections.Where(c=>c.Id!=connection.Id),
            connection]});
    }
    internal string? Default(string shop,string device)
        =>Load().Defaults.GetValueOrDefault(shop+":"+device);
    /// <summary>
    /// Loads the key if its file exists, otherwise creates and stores one only when create is true;
    /// CreateNew makes a second concurrent creation fail rather than overwrite the first key.
    /// </summary>
    private ECDsa Signer(bool create=true)
    {
        var path=file+".signer";var ecdsa=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if(File.Exists(path)){ecdsa.ImportPkcs8PrivateKey(
            ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser),out _);return ecdsa;}
        if(!create)throw new InvalidDataException("Ключ исходной Windows-кассы отсутствует. Повторная оплата запрещена.");
        var data=ProtectedData.Protect(ecdsa.ExportPkcs8PrivateKey(),entropy,DataProtectionScope.CurrentUser);
        using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        stream.Write(data);stream.Flush(true);return ecdsa;
    }
    internal string PublicKey(){using var signer=Signer();return Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());}
    internal object Proof(TerminalOperation operation)
    {using var signer=Signer(false);var payload=JsonSerializer.SerializeToUtf8Bytes(operation,PaymentJson.Options);
        return new{payload=Convert.ToBase64String(payload),
            signature=Convert.ToBase64String(signer.SignData(payload,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))};}
    /// <summary>
    /// Accepts a proof only if it verifies against this store's own key, declares protocol version
    /// 2, and matches the given shop, device and intent with a known state.
    /// </summary>
    internal void Recover(JsonElement proof,string shop,string device,string intentId)
    {
        using var signer=Signer(false);
        var payload=Convert.FromBase64String(proof.GetProperty("payload").GetString()!);
        if(!signer.VerifyData(payload,Convert.FromBase64String(proof.GetProperty("signature").GetString()!),HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Не подтверждён исходный журнал");
        using var document=JsonDocument.Parse(payload);if(!document.RootElement.TryGetProperty("protocolVersion",out var version)
            ||version.GetInt32()!=2)
            throw new InvalidDataException("Требуется журнал нового протокола");
        var operation=JsonSerializer.Deserialize<TerminalOperation>(document.RootElement,PaymentJson.Options)!;
        if(operation.Intent.ShopId!=shop||operation.Intent.DeviceId!=device||operation.Intent.Id!=intentId||
           operation.State is not("unknown"or"wait"or"success"or"fail"))
            throw new InvalidDataException("Журнал другой кассы");
        using var _=Lock();
        var current=Read().SingleOrDefault(o=>o.Intent.Id==intentId);
        if(current!=null)
        {
            if(current.Intent!=operation.Intent||(current.ProcessId!=null&&operation.ProcessId!=null
                &&current.ProcessId!=operation.ProcessId))
                throw new InvalidDataException("Конфликт исходной операции");
            // A final entry is kept, except a fail without a process id, which a non-fail proof
            // carrying one replaces: current fail with no id, proof success with id p1, so the
            // proof is written.
            if(PaymentJson.Final(current.State)
               &&!(current.State=="fail"&&current.ProcessId==null&&operation.ProcessId!=null
                   &&operation.State!="fail"))
                return;
            // A recorded process id is never dropped by a proof that lacks one.
            if(current.ProcessId!=null&&operation.ProcessId==null)return;
        }
        Write(operation);
    }
    internal void SelectDefault(TerminalConnection connection)
    {var state=Load();state.Defaults[connection.ShopId+":"+connection.DeviceId]=connection.Id;Save(state);}
}
