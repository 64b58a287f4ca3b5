using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Connections;
using Torridor.Business.Exceptions;

namespace Torridor.Api.Services;

/// <summary>
/// Outermost catch-all for the pipeline: any exception from a later middleware or endpoint becomes
/// a JSON error reply with a status code and a log entry carrying the trace identifier.
/// </summary>
public class ErrorHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorHandlingMiddleware> _logger;

    public ErrorHandlingMiddleware(RequestDelegate next, ILogger<ErrorHandlingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            await HandleExceptionAsync(context, ex);
        }
    }

    // Client-caused exceptions (validation, bad request, conflict) return 4xx;
    // licence and authorization failures return 403; everything else returns 500.
    // A 400 tells the user "fix your input", a 500 tells them "try again later".
    private Task HandleExceptionAsync(HttpContext context, Exception exception)
    {
        // When the client hangs up mid-request (navigate away, abort, Ctrl+C),
        // the server cannot send a useful body, so log at debug level and stop.
        if (exception is ConnectionResetException
            || (exception is OperationCanceledException or IOException
                && context.RequestAborted.IsCancellationRequested))
        {
            _logger.LogDebug(
                exception,
                "Request aborted by client on {Method} {Route} (reference {CorrelationId})",
                context.Request.Method,
                RequestLogRoute.Describe(context),
                context.TraceIdentifier);
            return Task.CompletedTask;
        }

        HttpStatusCode statusCode;
        string? message;

        if (exception is EntityValidationException validationEx)
        {
            statusCode = HttpStatusCode.BadRequest;
            // Only the first validation error is returned; a null or empty list falls back to the
            // generic text.
            message = validationEx.ValidationErrors?.FirstOrDefault() ?? "Validation failed.";
        }
        else if (exception is TorridorValidationException validEx)
        {
            statusCode = HttpStatusCode.BadRequest;
            message = validEx.Message;
        }
        else if (exception is TorridorConflictException conflictEx)
        {
            statusCode = HttpStatusCode.Conflict;
            message = conflictEx.Message;
        }
        else if (exception is Microsoft.AspNetCore.Http.BadHttpRequestException badHttpEx)
        {
            // Preserve framework-decided 4xx (e.g. 413 when the max
            // request body size is exceeded) instead of misreporting
            // client errors as server errors.
            statusCode = (HttpStatusCode)badHttpEx.StatusCode;
            message = badHttpEx.Message;
        }
        else if (exception is TorridorLicenseException licenseEx)
        {
            statusCode = HttpStatusCode.Forbidden;
            message = licenseEx.Message;
        }
        else if (exception is TorridorAuthorizationException authEx)
        {
            statusCode = HttpStatusCode.Forbidden;
            message = authEx.Message;
        }
        else
        {
            statusCode = HttpStatusCode.InternalServerError;
            // Left null on purpose: the 500 body below never echoes the exception message, so
            // internal details stay out of the reply.
            message = null;
        }

        if (statusCode == HttpStatusCode.InternalServerError)
        {
            _logger.LogError(
                exception,
                "Unhandled exception on {Method} {Route} (reference {CorrelationId})",
                context.Request.Method,
                RequestLogRoute.Describe(context),
                context.TraceIdentifier);
        }
        else
        {
            // Client-caused errors (validation, bad request) are user mistakes,
            // not bugs, so they are logged at Information; Forbidden stays at
            // Warning because an unexpected 403 might indicate a permission
            // misconfiguration.
            var logLevel = statusCode == HttpStatusCode.Forbidden
                ? LogLevel.Warning
                : LogLevel.Information;
            // The exception, and with it the stack, is attached only when there is an inner cause
            // worth seeing; a plain client error logs just its message.
            if (exception.InnerException != null)
            {
                _logger.Log(
                    logLevel,
                    exception,
                    "{StatusCode} on {Method} {Route} (reference {CorrelationId}): {Message}",
                    (int)statusCode,
                    context.Request.Method,
                    RequestLogRoute.Describe(context),
                    context.TraceIdentifier,
                    message);
            }
            else
            {
                _logger.Log(
                    logLevel,
                    "{StatusCode} on {Method} {Route} (reference {CorrelationId}): {Message}",
                    (int)statusCode,
                    context.Request.Method,
                    RequestLogRoute.Describe(context),
                    context.TraceIdentifier,
                    message);
            }
        }

        // Once headers are already flushed, writing a new body corrupts
        // the stream — the client gets garbled JSON mid-response and can't
        // parse either. Drop the connection instead.
        if (context.Response.HasStarted)
        {
            // Abort rather than writing: headers and part of the body are already on the wire, so
            // the status code can no longer change.
            context.Abort();
            return Task.CompletedTask;
        }

        // Fresh response shape: must zero any handler-written headers or cookies on the failure path.
        context.Response.Clear();
        context.Response.ContentType = "application/json";
        // Set after Clear, which would otherwise reset the status code and content type along with
        // the headers.
        context.Response.StatusCode = (int)statusCode;

        // Keep the response shape: client-safe messages only, no stack traces.
        string response;
        if (statusCode == HttpStatusCode.InternalServerError)
        {
            // The trace identifier appears both in the text and as its own field so a user can
            // quote it and support can find the matching error log line.
            response = JsonSerializer.Serialize(new
            {
                error = $"An unexpected server error occurred. Reference: {context.TraceIdentifier}",
                referenceId = context.TraceIdentifier,
            });
        }
        else if (exception is TorridorConflictException conflict && conflict.Code != null)
        {
            // Conflicts with a code get the structured body so clients can branch on the code;
            // without a code they use the plain error shape below.
            response = JsonSerializer.Serialize(
                new ConflictBody(message, conflict.Code, conflict.Details?.Conflicts),
                ConflictJson);
        }
        else
        {
            response = JsonSerializer.Serialize(new { error = message });
        }

        return context.Response.WriteAsync(response);
    }

    // TorridorConflictException has no JSON attributes, so the conflict body
    // (`code` + `conflicts[]`) is projected here into a dedicated record
    // rather than serialising the exception object or decorating Business
    // types with framework attributes. `conflicts` is omitted when null via
    // WhenWritingNull.
    private static readonly JsonSerializerOptions ConflictJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record ConflictBody(string? Error, string Code, List<FeatureConflict>? Conflicts);
}
