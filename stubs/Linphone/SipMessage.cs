// Stand-in for the Linphone SDK's C# wrapper (namespace Linphone), which no registry serves.
// This file: SIP messages, addresses, digest answers and SDP, written for the stand-in's own
// signalling.
using System.Security.Cryptography;
using System.Text;

namespace Linphone;

/// <summary>
/// Holds one SIP request or response as a start line, an ordered header list and a text body, where
/// a Status of zero marks a request. Parse splits the text at the first blank line, expands compact
/// header names and joins continuation lines to the previous header. ToString writes the message
/// back and computes Content-Length from the body's UTF-8 bytes in place of any stored one.
/// Response copies a request's Via, From, To, Call-ID and CSeq, and adds the given To tag only when
/// To has none. DigestAnswer hashes the challenge's realm and nonce with MD5, using a fresh cnonce
/// and a fixed count of 00000001 when qop offers auth. SdpMedia reads which media have a nonzero
/// port and which direction is set, and builds an offer from the core's enabled payload types, with
/// audio on port+2 and video on port+4, or port 0 when video is refused.
/// </summary>
internal sealed class SipMessage
{
    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Call-ID", ["f"] = "From", ["t"] = "To", ["v"] = "Via", ["m"] = "Contact",
        ["l"] = "Content-Length", ["c"] = "Content-Type", ["k"] = "Supported", ["r"] = "Refer-To",
    };

    public string Method = string.Empty;
    public string Uri = string.Empty;
    public int Status;
    public string ReasonPhrase = string.Empty;
    public readonly List<(string Name, string Value)> Headers = [];
    public string Body = string.Empty;

    public bool IsRequest => Status == 0;
    public string CallId => Get("Call-ID") ?? string.Empty;
    public int CSeq => int.TryParse((Get("CSeq") ?? "0").Trim().Split(' ')[0], out var n) ? n : 0;
    public string CSeqMethod => (Get("CSeq") ?? string.Empty).Trim().Split(' ').Last().ToUpperInvariant();
    public string? FromTag => Param(Get("From"), "tag");
    public string? ToTag => Param(Get("To"), "tag");
    public string Branch => Param(SplitList(Get("Via") ?? string.Empty).FirstOrDefault(), "branch") ?? string.Empty;

    public static SipMessage Request(string method, string uri) => new() { Method = method, Uri = uri };

    public string? Get(string name) => GetAll(name).FirstOrDefault();

    public IEnumerable<string> GetAll(string name) => Headers.Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value);

    public SipMessage Set(string name, string value)
    {
        Headers.RemoveAll(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Headers.Add((name, value));
        return this;
    }

    public SipMessage Add(string name, string value)
    {
        Headers.Add((name, value));
        return this;
    }

    /// <summary>A response to this request, with its Via, From, To, Call-ID and CSeq.</summary>
    public SipMessage Response(int status, string reason, string? toTag = null)
    {
        var response = new SipMessage { Status = status, ReasonPhrase = reason };
        foreach (var via in GetAll("Via")) response.Add("Via", via);
        response.Add("From", Get("From") ?? string.Empty);
        var to = Get("To") ?? string.Empty;
        response.Add("To", toTag is not null && Param(to, "tag") is null ? to + ";tag=" + toTag : to);
        response.Add("Call-ID", CallId);
        response.Add("CSeq", Get("CSeq") ?? string.Empty);
        return response;
    }

    public override string ToString()
    {
        var text = new StringBuilder(IsRequest ? $"{Method} {Uri} SIP/2.0\r\n" : $"SIP/2.0 {Status} {ReasonPhrase}\r\n");
        foreach (var (name, value) in Headers.Where(h => !h.Name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
            text.Append(name).Append(": ").Append(value).Append("\r\n");
        text.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(Body)).Append("\r\n\r\n").Append(Body);
        return text.ToString();
    }

    public static SipMessage? Parse(string text)
    {
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = split < 0 ? text : text[..split];
        var lines = head.Split("\r\n").ToList();
        if (lines.Count == 0) return null;
        var start = lines[0].Split(' ', 3);
        if (start.Length < 3) return null;
        var message = new SipMessage();
        if (start[0].StartsWith("SIP/", StringComparison.Ordinal))
        {
            if (!int.TryParse(start[1], out message.Status) || message.Status < 100) return null;
            message.ReasonPhrase = start[2];
        }
        else
        {
            message.Method = start[0].ToUpperInvariant();
            message.Uri = start[1];
        }
        foreach (var line in lines.Skip(1))
        {
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && message.Headers.Count > 0)
            {
                var last = message.Headers[^1];
                message.Headers[^1] = (last.Name, last.Value + " " + line.Trim());
                continue;
            }
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            message.Headers.Add((Compact.GetValueOrDefault(name, name), line[(colon + 1)..].Trim()));
        }
        message.Body = split < 0 ? string.Empty : text[(split + 4)..];
        return message;
    }

    /// <summary>Splits a header value at the commas that stand outside quotes and angle brackets.</summary>
    public static List<string> SplitList(string value)
    {
        var parts = new List<string>();
        var (quoted, angled, begin) = (false, false, 0);
        for (var i = 0; i < value.Length; i++)
        {
            switch (value[i])
            {
                case '"': quoted = !quoted; break;
                case '<' when !quoted: angled = true; break;
                case '>' when !quoted: angled = false; break;
                case ',' when !quoted && !angled:
                    parts.Add(value[begin..i].Trim());
                    begin = i + 1;
                    break;
            }
        }
        if (value[begin..].Trim().Length > 0) parts.Add(value[begin..].Trim());
        return parts;
    }

    /// <summary>A parameter of a header value outside its &lt;URI&gt;, e.g. the tag of From.</summary>
    public static string? Param(string? value, string name)
    {
        if (value is null) return null;
        var close = value.LastIndexOf('>');
        foreach (var part in value[(close + 1)..].Split(';').Skip(close >= 0 ? 0 : 1))
        {
            var pair = part.Split('=', 2);
            if (pair[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return pair.Length > 1 ? pair[1].Trim().Trim('"') : string.Empty;
        }
        return null;
    }

    public static string NewId(int bytes = 8) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// The Authorization value answering a Digest challenge (MD5, with qop=auth when offered).
    /// </summary>
    public static string DigestAnswer(string challenge, string method, string uri, string username, string password)
    {
        var values = ChallengeValues(challenge);
        var realm = values.GetValueOrDefault("realm", string.Empty);
        var nonce = values.GetValueOrDefault("nonce", string.Empty);
        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        var answer = $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", algorithm=MD5";
        var qop = values.GetValueOrDefault("qop");
        if (qop is not null && qop.Split(',').Any(q => q.Trim() == "auth"))
        {
            var cnonce = NewId();
            answer += $", response=\"{Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}")}\", qop=auth, nc=00000001, cnonce=\"{cnonce}\"";
        }
        else
        {
            answer += $", response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"";
        }
        return values.TryGetValue("opaque", out var opaque) ? answer + $", opaque=\"{opaque}\"" : answer;
    }

    public static string? Realm(string challenge) => ChallengeValues(challenge).GetValueOrDefault("realm");

    /// <summary>The parameters of a Digest challenge (realm, nonce, qop, opaque…), unquoted.</summary>
    private static Dictionary<string, string> ChallengeValues(string challenge)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in SplitList(challenge.Trim()[(challenge.Trim().IndexOf(' ') + 1)..]))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2) values[pair[0].Trim()] = pair[1].Trim().Trim('"');
        }
        return values;
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>What an SDP body offers or answers: whether audio and video are on, and their direction.</summary>
internal sealed record SdpMedia(bool Audio, bool Video, MediaDirection Direction)
{
    public static SdpMedia Parse(string body)
    {
        var (audio, video) = (false, false);
        var direction = MediaDirection.SendRecv;
        string? media = null;
        foreach (var line in body.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                var fields = line[2..].Split(' ');
                media = fields[0];
                var on = fields.Length > 1 && fields[1] != "0";
                if (media == "audio") audio = on;
                if (media == "video") video = on;
            }
            else if (media is null or "audio" && line is "a=sendonly" or "a=recvonly" or "a=inactive" or "a=sendrecv")
            {
                direction = line switch
                {
                    "a=sendonly" => MediaDirection.SendOnly,
                    "a=recvonly" => MediaDirection.RecvOnly,
                    "a=inactive" => MediaDirection.Inactive,
                    _ => MediaDirection.SendRecv,
                };
            }
        }
        return new SdpMedia(audio, video, direction);
    }

    /// <summary>An offer or answer listing the core's enabled codecs; a refused video gets port 0.</summary>
    public static string Build(Core core, string ip, int port, bool video, MediaDirection direction)
    {
        var attribute = direction switch
        {
            MediaDirection.SendOnly => "a=sendonly",
            MediaDirection.RecvOnly => "a=recvonly",
            MediaDirection.Inactive => "a=inactive",
            _ => "a=sendrecv",
        };
        var text = new StringBuilder($"v=0\r\no=- {port} {Environment.TickCount64} IN IP4 {ip}\r\ns=Talk\r\nc=IN IP4 {ip}\r\nt=0 0\r\n");
        foreach (var (kind, payloads, mediaPort) in new[] { ("audio", core.AudioPayloadTypes, port + 2), ("video", core.VideoPayloadTypes, video ? port + 4 : 0) })
        {
            var enabled = payloads.Where(p => p.Enabled()).ToArray();
            text.Append($"m={kind} {mediaPort} RTP/AVP {string.Join(' ', enabled.Select(p => p.Number))}\r\n");
            foreach (var payload in enabled)
            {
                text.Append($"a=rtpmap:{payload.Number} {payload.MimeType}/{payload.ClockRate}\r\n");
                if (!string.IsNullOrEmpty(payload.RecvFmtp)) text.Append($"a=fmtp:{payload.Number} {payload.RecvFmtp}\r\n");
            }
            text.Append(attribute).Append("\r\n");
        }
        return text.ToString();
    }
}
