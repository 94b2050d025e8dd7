namespace Misadex.Application.IpAccess;

using Misadex.IpAccess;

/// <summary>
/// The vocabulary the providers' refusals are spoken in.
/// </summary>
/// <remarks>
/// <para>
/// These are the values a <see cref="Application.Results.ResultError"/>'s code is allowed to
/// be, and the strings a REFERENCE's addresses page matches a refusal against. They are the
/// string form of <see cref="EntryProblemKind"/> and of the other two refusals' causes, kept
/// in one place, so the application layer's answers and the REFERENCE's page agree.
/// They begin "IpAccess." because an error code says who reports
/// it (documentation/REST.md, "An error reports its own code").
/// </para>
/// </remarks>
public static class IpAccessFailures
{
   // ----- The failures that refuse a change -------------------------------------

   public const string PersonRequired = "IpAccess.PersonRequired";
   public const string NotKept = "IpAccess.NotKept";

   // ----- What is wrong with an entry itself ------------------------------------

   public const string NotAPattern = "IpAccess.NotAPattern";
   public const string NoDescription = "IpAccess.NoDescription";
   public const string DescriptionTooLong = "IpAccess.DescriptionTooLong";
   public const string Duplicate = "IpAccess.Duplicate";
   public const string NoAddresses = "IpAccess.NoAddresses";
   public const string NotACountry = "IpAccess.NotACountry";
   public const string UnknownPath = "IpAccess.UnknownPath";
   public const string ChangedMeanwhile = "IpAccess.ChangedMeanwhile";

   // ----- What the administration's own checks can refuse ----------------------

   public const string WouldLockYouOut = "IpAccess.WouldLockYouOut";
   public const string AddressUnknown = "IpAccess.AddressUnknown";
   public const string ListsNotDownloaded = "IpAccess.ListsNotDownloaded";

   /// <summary>
   /// A number an address does not fit: 192.168.1.300, 2001:db8::10000, an octet that is not a
   /// number at all. The message names what is wrong; nothing else belongs in it.
   /// </summary>
   public const string OutOfRange = "IpAccess.OutOfRange";

   // ======================================================================

   /// <summary>The stable code a problem reports as.</summary>
   internal static string CodeOf(EntryProblemKind kind)
   {
      // Any kind not listed throws instead of returning a refusal, so a new EntryProblemKind needs
      // a code here before From can report it.
      return kind switch
      {
         EntryProblemKind.NotAPattern => NotAPattern,
         EntryProblemKind.NoDescription => NoDescription,
         EntryProblemKind.DescriptionTooLong => DescriptionTooLong,
         EntryProblemKind.Duplicate => Duplicate,
         EntryProblemKind.NoAddresses => NoAddresses,
         EntryProblemKind.NotACountry => NotACountry,
         EntryProblemKind.UnknownPath => UnknownPath,
         EntryProblemKind.ChangedMeanwhile => ChangedMeanwhile,
         _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "An entry problem Misadex.Application.IpAccess does not know."),
      };
   }

   /// <summary>
   /// The refusal an entry's problem becomes, in the serializer's terms, carrying what the
   /// caller must fix.
   /// </summary>
   internal static Results.ResultError From(EntryProblem problem, string? field)
   {
      string code = CodeOf(problem.Kind);
      string message = $"Misadex.IpAccess refused the change: {problem.Kind} ('{problem.Ip}'{(problem.Path is null ? "" : " on " + problem.Path)}).";

      switch (problem.Kind)
      {
         case EntryProblemKind.ChangedMeanwhile:
            // A change meanwhile is a conflict, not a validation error, and the problem's Ip is
            // reported under changedBy rather than address.
            return Results.ResultError.Conflict(code, message, new Dictionary<string, object?> { ["changedBy"] = problem.Ip });

         case EntryProblemKind.NotACountry:
            // Here Ip carries the country value, and suggestion stays null where the problem names
            // no suggested country.
            return Validation(code, message, field,
                              new Dictionary<string, object?> { ["country"] = problem.Ip, ["suggestion"] = problem.SuggestedCountry?.Code });

         case EntryProblemKind.UnknownPath:
            return Validation(code, message, field, new Dictionary<string, object?> { ["path"] = problem.Path });

         default:
            var arguments = new Dictionary<string, object?> { ["address"] = problem.Ip, ["path"] = problem.Path };

            if (problem.Kind == EntryProblemKind.NotAPattern)
            {
               // Where the problem has no Pattern, these three arguments are still present, with
               // null values.
               arguments["problem"] = problem.Pattern?.Kind;
               arguments["suggestion"] = problem.Pattern?.Suggestion;
               arguments["maxPrefix"] = problem.Pattern?.MaxPrefix;
            }
            else if (problem.Kind == EntryProblemKind.DescriptionTooLong)
            {
               // The limit is a literal here, so it is reported as 100 whatever the entry check
               // itself allowed.
               arguments["maxLength"] = 100;
            }

            return Validation(code, message, field, arguments);
      }
   }

   static Results.ResultError Validation(string code, string message, string? field, IReadOnlyDictionary<string, object?> arguments)
   {
      // A null field picks the overload without a field, so the error is tied to no input field at
      // all.
      return field is null
             ? Results.ResultError.Validation(code, message, arguments)
             : Results.ResultError.Validation(code, message, field, arguments);
   }
}
