/*
 * Starts the built server with `dotnet` on a port the system picked as free, then waits until its
 * root URL answers with success. It wraps an `HttpClient` whose JSON helpers fail the test and
 * show the response body when the status is not a success. `Dispose` stops the process and deletes
 * the temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace ImageServer.Tests;

/// <summary>
/// The built server started as a process on a free port, as a user starts it, with a temporary
/// folder for the files that the tests make.
/// </summary>
public sealed class Server : IDisposable
{
    readonly Process process;
    readonly HttpClient http;
    public string Dir { get; } = Directory.CreateTempSubdirectory("imageserver-").FullName;

    public Server() : this("") { }

    internal Server(string options)
    {
        // Binding to port 0 makes the system choose a free port. The listener is stopped again so
        // that the server can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", $"ImageServer.dll --port={port} {options}") { WorkingDirectory = AppContext.BaseDirectory });
        http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        // The root URL is polled every 100 ms. Once 100 tries have failed, the filter no longer
        // catches, so the 101st failure leaves the constructor as an exception.
        for (int tries = 0; ; tries++)
        {
            try { http.GetAsync("").Result.EnsureSuccessStatusCode(); break; }
            catch when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public string File(string name) => Path.Combine(Dir, name);

    public Task<HttpResponseMessage> Get(string pathAndQuery) => http.GetAsync(pathAndQuery);

    public Task<HttpResponseMessage> Send(string path, object body) => http.PostAsJsonAsync(path, body);

    public async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The response body is passed as the assertion message, so a failing call shows the
        // server's error.
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement;
    }

    public async Task<JsonElement> GetJson(string pathAndQuery) => await Json(await Get(pathAndQuery));

    public async Task<JsonElement> Post(string path, object body) => await Json(await Send(path, body));

    /// <summary>
    /// Loads the file and answers the slices the server made for it.
    /// </summary>
    public async Task<JsonElement> Load(string file) => (await GetJson("load?path=" + Uri.EscapeDataString(file))).GetProperty("slices");

    public void Dispose()
    {
        // The process is waited on before its folder is deleted.
        process.Kill();
        process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// xUnit creates one `Server` for all tests in the "server" collection and disposes it after them.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<Server> { }
