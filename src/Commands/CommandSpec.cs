/*
 * Declares two plain data shapes. CommandSpec describes a command: its name, required permission,
 * where its handler lives, and whether it changes state. CommandResult carries a handler's
 * outcome, error and warning lists, entity details and error position.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using TalroTix.Rules;

namespace TalroTix.Commands;

// ---------------------------------------------------------------------------
// CommandSpec — declarative description of a command.
// ---------------------------------------------------------------------------

public class CommandSpec
{
    public string CommandName { get; set; }
    public OperationType RequiredPermission { get; set; }
    public string Namespace { get; set; }
    public string HandlerName { get; set; }
    public string MethodName { get; set; }
    public bool ReadOnly { get; set; }
    public string PrimaryToken { get; set; } = string.Empty;
    /// <summary>
    /// MutatesState defaults to true, so a spec that leaves state untouched must set it to false
    /// explicitly; it is set independently of ReadOnly, which defaults to false.
    /// </summary>
    public bool MutatesState { get; set; } = true;
}

// ---------------------------------------------------------------------------
// CommandResult — what a handler returns. The response envelope is assembled centrally.
// ---------------------------------------------------------------------------

public class CommandResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Errors and Warnings start as empty lists, so callers can add to them without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public string? EntityType { get; set; }
    public string? EntityName { get; set; }
    public string? EntitySource { get; set; }
    public Dictionary<int, string>? SourceLines { get; set; }

    public int? ErrorLine { get; set; }
    public int? ErrorColumn { get; set; }
    public string? ErrorCode { get; set; }
    public JsonObject? ErrorData { get; set; }
    public JsonObject? Data { get; set; }

    /// <summary>Set ErrorCode, Message and ErrorData in one step.</summary>
    public CommandResult Fail(string code, string message, JsonObject? data = null)
    {
        // Fail leaves Errors, Warnings and Data as they are, and returns the same instance so a
        // handler can write "return result.Fail(code, msg);". Calling it without data clears any
        // earlier ErrorData.
        Success = false;
        Message = message;
        ErrorCode = code;
        ErrorData = data;
        return this;
    }
}
