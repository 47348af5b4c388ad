// Stand-in for the test-label server (labels.example): HTTPS on 127.0.0.1:443 with the certificate
// the scripts make for labels.example, giving GET /test-labels/NAME from the label PDFs in its
// test-labels folder, 404 for anything else.
//   Labels --cert CERT.pem --key KEY.pem
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(https =>
    https.ServerCertificate = X509Certificate2.CreateFromPemFile(builder.Configuration["cert"]!, builder.Configuration["key"])));
var app = builder.Build();
var dir = Path.Combine(AppContext.BaseDirectory, "test-labels");

app.MapGet("/test-labels/{name}", (string name) =>
    Path.GetFileName(name) == name && File.Exists(Path.Combine(dir, name))
        ? Results.File(Path.Combine(dir, name), "application/pdf") : Results.NotFound());

app.Run("https://127.0.0.1:443");
