// QuaroNia stand-in server: the test tone and the audio transcoder. The stand-in encodes and
// decodes the two codecs it can do without outside libraries, 16-bit PCM WAV ("wav") and G.711
// mu-law WAV ("g711"); any other codec answers 415.
namespace QuaroNia.StandIn;

public static class TestAudioApi
{
    private static string? Codec(string? name) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "wav" or "pcm" or "pcm16" => "wav",
        "g711" or "g.711" or "pcmu" or "mulaw" or "ulaw" => "g711",
        _ => null,
    };

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/v1/test-audio", (HttpContext c, string? codec, int? frequency, string? duration, int? sample_rate) =>
        {
            lock (s.Gate) s.Authenticate(c);
            string target = Codec(codec) ?? throw new Fail(415, "Codec de teste não suportado: " + codec);
            int hz = Math.Clamp(frequency ?? 990, 20, 20000);
            int rate = Math.Clamp(sample_rate ?? 32000, 8000, 48000);
            double seconds = double.TryParse((duration ?? "2s").TrimEnd('s', 'S'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? Math.Clamp(d, 0.1, 30) : 2;
            var pcm = new short[(int)(rate * seconds)];
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(Math.Sin(2 * Math.PI * hz * i / rate) * 0.5 * short.MaxValue);
            return Results.Bytes(Encode(pcm, rate, target), "audio/wav");
        });

        app.MapPost("/v1/audio/transcode", async (HttpContext c, string? from, string? to) =>
        {
            lock (s.Gate) s.Authenticate(c);
            string source = Codec(from) ?? throw new Fail(415, "Codec de origem não suportado: " + from);
            string target = Codec(to) ?? throw new Fail(415, "Codec de destino não suportado: " + to);
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            var (pcm, rate) = Decode(body.ToArray(), source);
            return Results.Bytes(Encode(pcm, rate, target), "audio/wav");
        });
    }

    private static byte[] Encode(short[] pcm, int rate, string codec)
    {
        bool law = codec == "g711";
        int bytesPer = law ? 1 : 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length * bytesPer); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)(law ? 7 : 1)); w.Write((short)1);
        w.Write(rate); w.Write(rate * bytesPer); w.Write((short)bytesPer); w.Write((short)(8 * bytesPer));
        w.Write("data"u8); w.Write(pcm.Length * bytesPer);
        foreach (short v in pcm) { if (law) w.Write(MuLaw(v)); else w.Write(v); }
        w.Flush();
        return ms.ToArray();
    }

    private static (short[] Pcm, int Rate) Decode(byte[] wav, string codec)
    {
        if (wav.Length < 12 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new Fail(400, "O áudio enviado não é um WAV.");
        int pos = 12, rate = 0, format = 0, bits = 0;
        while (pos + 8 <= wav.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
            int size = BitConverter.ToInt32(wav, pos + 4);
            int start = pos + 8;
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToInt16(wav, start);
                rate = BitConverter.ToInt32(wav, start + 4);
                bits = BitConverter.ToInt16(wav, start + 14);
            }
            else if (id == "data")
            {
                int len = Math.Min(size, wav.Length - start);
                if (codec == "g711" && format == 7 && bits == 8)
                    return (Enumerable.Range(0, len).Select(i => FromMuLaw(wav[start + i])).ToArray(), rate);
                if (codec == "wav" && format == 1 && bits == 16)
                    return (Enumerable.Range(0, len / 2).Select(i => BitConverter.ToInt16(wav, start + 2 * i)).ToArray(), rate);
                throw new Fail(415, "O WAV enviado não está no codec informado.");
            }
            pos = start + size + (size & 1);
        }
        throw new Fail(400, "O WAV enviado não tem dados de áudio.");
    }

    private static byte MuLaw(short sample)
    {
        const int Bias = 0x84, Clip = 32635;
        int sign = (sample >> 8) & 0x80;
        int v = sign != 0 ? -sample : sample;
        if (v > Clip) v = Clip;
        v += Bias;
        int exponent = 7;
        for (int mask = 0x4000; (v & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        int mantissa = (v >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short FromMuLaw(byte code)
    {
        int u = ~code & 0xFF;
        int t = ((u & 0x0F) << 3) + 0x84;
        t <<= (u & 0x70) >> 4;
        return (short)((u & 0x80) != 0 ? 0x84 - t : t - 0x84);
    }
}
