/*
 * Links the KKT program to the server over SignalR. Start opens one hub connection and registers a
 * handler for each server command. Each handler runs the matching KktManager call and answers with
 * a "Response" message that carries the request's MessageId. Results are narrowed before they are
 * sent: shift commands send the shift, document commands send only receipt and document numbers,
 * and X report and cash commands send just the error. The end of the connection reaches the caller
 * through the given TaskCompletionSource, either as the server's Close code and reason or as code
 * 0 when the link drops. Start returns null on success or a message text on failure.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace BrivaBex.Console;

/// <summary>
/// Связь с сервером: команды сервера выполняются на ККТ, результат уходит на сервер
/// </summary>
internal class WsConnectionManager
{
    private readonly KktManager kktManager;
    /// <summary>
    /// Set by the first Start and not reset by Stop, so a later Start on the same instance returns
    /// ConnectionAlreadyStarted.
    /// </summary>
    private HubConnection? connection;

    public WsConnectionManager(KktManager kktManager)
    {
        this.kktManager = kktManager;
    }

    public async Task<string?> Start(string endpoint, string token, string version, TaskCompletionSource<(int, string)> tcs)
    {
        if (connection != null) return Messages.ConnectionAlreadyStarted;

        // The version goes into the query string, where the server reads it to refuse outdated
        // programs; AccessTokenProvider hands the token to SignalR, which sends it with the
        // connection requests.
        connection = new HubConnectionBuilder()
            .WithUrl($"{endpoint}?version={version}", options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .Build();

        // Handlers are registered before StartAsync so they are in place when the first command
        // arrives. GetName's (Error?, string?) result converts to the (Error?, object?) pair the
        // wrapper expects; with object as T, the request's data is not read.
        On<object>("GetName", r => kktManager.GetName());
        On<object>("OpenShift", r => Shift(kktManager.OpenShift(r.UserName)));
        On<object>("CloseShift", r => Shift(kktManager.CloseShift(r.UserName)));
        // X report and cash moves answer with only the error; data is null even on success.
        On<object>("XReport", r => (kktManager.XReport(r.UserName).Error, null));
        // Data is the sum; KktManager checks it, and 0 for example gives the error "Sum should be
        // positive".
        On<double>("CashIncome", r => (kktManager.CashIncome(r.UserName, r.Data).Error, null));
        On<double>("CashOutcome", r => (kktManager.CashOutcome(r.UserName, r.Data).Error, null));
        On<CreateSellRequest>("CreateSell", r => Document(kktManager.CreateSell(r.UserName, r.Data),
            d => new CreateSellResult(d.ReceiptNumber ?? 0, d.DocumentNumber)));
        On<CreateSellReturnRequest>("CreateSellReturn", r => Document(kktManager.CreateSellReturn(r.UserName, r.Data),
            d => new CreateSellReturnResult(d.ReceiptNumber ?? 0, d.DocumentNumber)));
        On<CreateSellCorrectionRequest>("CreateSellCorrection", r => Document(kktManager.CreateSellCorrection(r.UserName, r.Data),
            d => new CreateSellCorrectionResult(d.ReceiptNumber ?? 0, d.DocumentNumber)));
        On<CreateSellReturnCorrectionRequest>("CreateSellReturnCorrection", r => Document(kktManager.CreateSellReturnCorrection(r.UserName, r.Data),
            d => new CreateSellReturnCorrectionResult(d.ReceiptNumber ?? 0, d.DocumentNumber)));

        // Both ways of ending complete the same caller task; TrySetResult keeps the first result,
        // so a Closed event after a server Close does not overwrite its code and reason.
        connection.On<int, string>("Close", (code, reason) => tcs.TrySetResult((code, reason)));
        connection.Closed += error =>
        {
            // A drop reports code 0; error is null when the connection closed without an
            // exception, and the text then carries no detail.
            tcs.TrySetResult((0, error == null ? Messages.CannotConnectToServer() : Messages.CannotConnectToServer(error.Message)));
            return Task.CompletedTask;
        };

        // Failures become message texts instead of exceptions: a 401 gives Unathorized, a failed
        // name lookup gives HostNotFound, and anything else gives CannotConnectToServer with the
        // exception's message.
        try
        {
            await connection.StartAsync();
        }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return Messages.Unathorized;
        }
        catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return Messages.HostNotFound;
        }
        catch (Exception e)
        {
            return Messages.CannotConnectToServer(e.Message);
        }

        // A null result means connected; the caller then waits on tcs for the end of the
        // connection.
        System.Console.WriteLine(Messages.ConnectionEstablished);
        return null;
    }

    public async Task Stop()
    {
        // Does nothing when Start was never called; otherwise StopAsync closes the link and raises
        // Closed, which completes tcs with code 0 if nothing completed it earlier.
        if (connection != null) await connection.StopAsync();
    }

    /// <summary>
    /// The request arrives as KktRequest&lt;T&gt;, and the handler runs before anything is sent.
    /// Its (error, data) pair goes back through the hub method Response with the request's
    /// MessageId, which the server uses to match the answer to the waiting call.
    /// </summary>
    private void On<T>(string method, Func<KktRequest<T>, (Error? Error, object? Data)> handler)
    {
        connection!.On<KktRequest<T>>(method, request =>
        {
            var (error, data) = handler(request);
            return connection.SendAsync("Response", KktResponse.Create(request.MessageId, data, error));
        });
    }

    private static (Error?, object?) Shift(KktResult result) => (result.Error, result.Shift);

    /// <summary>
    /// When the KKT gives no document, data is null and map is not called; otherwise a null receipt
    /// number becomes 0 in the mappers above.
    /// </summary>
    private static (Error?, object?) Document(KktResult result, Func<DocumentStatus, object> map) =>
        (result.Error, result.Document == null ? null : map(result.Document));
}
