// Stand-in for the host application's Misadex.Application.Results: the result and error types
// the use cases answer with. No registry serves the host's own.
namespace Misadex.Application.Results;

/// <summary>What kind of refusal an error is, for the caller to answer it in its own terms.</summary>
public enum ResultErrorKind { Unauthorized, Validation, BusinessRule, Conflict, NotFound }

/// <summary>One refusal: its kind, its stable code, a message, the input field it belongs beside and its arguments.</summary>
public sealed record ResultError(ResultErrorKind Kind, string Code, string Message, string? Field, IReadOnlyDictionary<string, object?> Parameters)
{
    static readonly IReadOnlyDictionary<string, object?> None = new Dictionary<string, object?>();

    public static ResultError Unauthorized(string code, string message) =>
        new(ResultErrorKind.Unauthorized, code, message, null, None);

    public static ResultError Validation(string code, string message, string field, IReadOnlyDictionary<string, object?>? parameters = null) =>
        new(ResultErrorKind.Validation, code, message, field, parameters ?? None);

    public static ResultError Validation(string code, string message, IReadOnlyDictionary<string, object?> parameters) =>
        new(ResultErrorKind.Validation, code, message, null, parameters);

    public static ResultError BusinessRule(string code, string message, IReadOnlyDictionary<string, object?>? parameters = null) =>
        new(ResultErrorKind.BusinessRule, code, message, null, parameters ?? None);

    public static ResultError Conflict(string code, string message, IReadOnlyDictionary<string, object?> parameters) =>
        new(ResultErrorKind.Conflict, code, message, null, parameters);

    public static ResultError NotFound(string code, string message, IReadOnlyDictionary<string, object?> parameters) =>
        new(ResultErrorKind.NotFound, code, message, null, parameters);
}

/// <summary>The outcome of a use case that returns nothing: success, or the errors that refused it.</summary>
public class Result
{
    Result(IReadOnlyList<ResultError> errors) => Errors = errors;

    public IReadOnlyList<ResultError> Errors { get; }

    public bool IsSuccess => Errors.Count == 0;

    public static Result Success() => new([]);

    public static Result Failure(params IReadOnlyList<ResultError> errors) => new([.. errors]);
}

/// <summary>The outcome of a use case that returns a value: the value, or the errors that refused it.</summary>
public class Result<T>
{
    Result(T? value, IReadOnlyList<ResultError> errors) => (Value, Errors) = (value, errors);

    public T? Value { get; }

    public IReadOnlyList<ResultError> Errors { get; }

    public bool IsSuccess => Errors.Count == 0;

    public static Result<T> Success(T value) => new(value, []);

    public static Result<T> Failure(params IReadOnlyList<ResultError> errors) => new(default, [.. errors]);
}
