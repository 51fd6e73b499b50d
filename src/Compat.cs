using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Zallalia.JinglePlayer;

/// <summary>Members that net48 lacks and Polyfill does not cover.</summary>
internal static class Compat
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();
    private static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;
    private static int screenDpi;

    /// <summary>
    /// The control's DPI: DeviceDpi on Windows; Mono's WinForms lacks it, so the screen DPI there,
    /// read once, as painting asks for it many times a second.
    /// </summary>
    public static int Dpi(Control control)
    {
        if (!Mono) return DeviceDpi(control);
        if (screenDpi == 0) { using var graphics = control.CreateGraphics(); screenDpi = (int)Math.Round(graphics.DpiX); }
        return screenDpi;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpi(Control control) => control.DeviceDpi;

    extension(Environment)
    {
        /// <summary>Milliseconds of the monotonic clock, as TickCount64 on .NET Core.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(string value)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, found;
            while ((found = value.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(value, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(value, start, value.Length - start).ToString();
        }
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath)
            => Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(basePath, path));
    }

    extension(TcpListener listener)
    {
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken token)
        {
            // Stopping the listener is the only way to end a pending accept on net48.
            using (token.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }
    }

    extension(RSA rsa)
    {
        public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(source);
            rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
            bytesRead = source.Length;
        }

        public void ImportFromPem(string pem)
        {
            var body = pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(body.Trim()), out _);
        }
    }

    extension(TextBox box)
    {
        /// <summary>The hint shown in the empty box: a label inside it, as Mono's TextBox draws no cue banner.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var hint))
                {
                    hint = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, AutoEllipsis = true, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                    Placeholders.Add(box, hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}

/// <summary>X509CertificateLoader (.NET 9) for net48: the PKCS#12 constructor, which Mono can read.</summary>
internal static class X509CertificateLoader
{
    public static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadPkcs12(byte[] data, string? password,
        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags flags) => new(data, password, flags);
}

/// <summary>ApplicationConfiguration, which the SDK generates only for .NET 6 and later.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
