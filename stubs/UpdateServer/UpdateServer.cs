/*
 * Stand-in for the game's update server, which can't be had here. It builds a release from a
 * folder when it starts: the SHA-256 and size of every file, the manifest, and the manifest's
 * Ed25519 signature made with the private key that matches NtoUpdate's public key. It then serves
 * release.manifest, release.manifest.sig and files/{path} (read from the folder at each request)
 * over HTTP on 127.0.0.1 until it is stopped, and prints one line per request.
 * Usage: UpdateServer.exe <release folder> <version> <port>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

internal static class UpdateServer
{
    private const string PrivateKey = "5UTIvCTyK1F/lv73/+B32Cs4bwEvokSaGlhj6UCg1YM=";

    private static int Main(string[] args) {
        if (args.Length != 3) {
            Console.Error.WriteLine("Uso: UpdateServer.exe <pasta da versao> <versao> <porta>");
            return 1;
        }
        string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
        var manifest = new StringBuilder("NTO-PLAYER-MANIFEST-1\nversion " + args[1] + "\n");
        using (var sha = SHA256.Create()) {
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
                manifest.Append(hash + " " + new FileInfo(file).Length + " " + file.Substring(folder.Length + 1).Replace('\\', '/') + "\n");
            }
        }
        byte[] manifestBytes = Encoding.UTF8.GetBytes(manifest.ToString());
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(Convert.FromBase64String(PrivateKey), 0));
        signer.BlockUpdate(manifestBytes, 0, manifestBytes.Length);
        byte[] signature = signer.GenerateSignature();

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[2]) + "/");
        listener.Start();
        Console.WriteLine("LISTENING " + listener.Prefixes.First());
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string file = path.StartsWith("files/") ? Path.Combine(folder, path.Substring("files/".Length)) : null;
            byte[] body = path == "release.manifest" ? manifestBytes : path == "release.manifest.sig" ? signature
                : file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
            context.Response.StatusCode = body == null ? 404 : 200;
            Console.WriteLine("GET /" + path + " " + context.Response.StatusCode);
            try {
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            } catch (Exception error) {
                // A launcher that cancels its download closes the connection mid-file.
                Console.WriteLine("  " + error.Message);
            }
        }
    }
}
