/*
 * Converts a SigningPlan to JSON with Utf8JsonWriter and reads such JSON back as a PolicyResult
 * that holds either the plan or one PolicyError with a JSONPath-style location. Serialize walks
 * the plan top-down through per-section writers. Parse first runs JsonDocument parsing, then
 * ParseRoot. ParseRoot checks the version, rejects unknown or repeated root properties, and then
 * descends into modes, legs, subject and existing-signature settings, stopping at the first error.
 * Each nested parser follows one order: check the value kind, check field names against a static
 * allow-list, then read the required fields in turn.
 */
using System.Buffers;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CodeSigner.Core.Signing;

/// <summary>
/// Stateless; the only shared data are the static readonly field-name arrays at the end, which both
/// the allow-list checks and the existing-signature loop read.
/// </summary>
public static class SigningPlanJson
{
    /// <summary>
    /// Properties are written in the same order and with the same spellings the parser expects. A
    /// null plan throws. Any enum value outside the known cases makes a Format overload throw
    /// ArgumentOutOfRangeException instead of writing text.
    /// </summary>
    public static string Serialize(SigningPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var bufferWriter = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(bufferWriter);

        writer.WriteStartObject();
        writer.WriteNumber("version", plan.Version);
        writer.WriteString("requestedMode", Format(plan.RequestedMode));
        writer.WriteString("effectiveMode", Format(plan.EffectiveMode));
        writer.WriteStartArray("legs");
        foreach (var leg in plan.Legs)
        {
            WriteLeg(writer, leg);
        }

        writer.WriteEndArray();
        WriteSubject(writer, plan.Subject);
        WriteExistingSignatures(writer, plan.ExistingSignatures);
        writer.WriteEndObject();
        writer.Flush();

        return Encoding.UTF8.GetString(bufferWriter.WrittenSpan);
    }

    /// <summary>
    /// Never throws for bad input. Null input, syntax errors, comments, trailing commas and nesting
    /// deeper than 32 levels all come back as MalformedJson at "$". Schema problems come back from
    /// ParseRoot with a more precise path.
    /// </summary>
    public static PolicyResult<SigningPlan> Parse(string json)
    {
        if (json is null)
        {
            return Fail<SigningPlan>(
                PolicyErrorCode.MalformedJson,
                "$",
                "JSON input is required.");
        }

        try
        {
            // The using scope ends only after ParseRoot has built its result from copied strings
            // and enums, so no JsonElement is read after the document's memory is released.
            using var document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32
                });

            return ParseRoot(document.RootElement);
        }
        catch (JsonException exception)
        {
            return Fail<SigningPlan>(
                PolicyErrorCode.MalformedJson,
                "$",
                $"The signing plan is not valid JSON: {exception.Message}");
        }
    }

    private static PolicyResult<SigningPlan> ParseRoot(JsonElement root)
    {
        // The version is checked before the root allow-list. So {"version":3,"extra":1} reports
        // UnsupportedVersion, not UnknownField, and a missing version is reported before anything
        // else.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return InvalidType<SigningPlan>("$", "object");
        }

        if (!TryGetRequired(root, "version", "$", out var version, out var rootError))
        {
            return Failure<SigningPlan>(rootError!);
        }

        // TryGetInt32 fails for values such as 2.5 or 1e10, so those report InvalidFieldType
        // rather than UnsupportedVersion.
        if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var parsedVersion))
        {
            return InvalidType<SigningPlan>("$.version", "integer");
        }

        if (parsedVersion != 2)
        {
            return Fail<SigningPlan>(
                PolicyErrorCode.UnsupportedVersion,
                "$.version",
                "The signing plan version is not supported.");
        }

        var fieldError = ValidateFields(root, RootFields, "$");
        if (fieldError is not null)
        {
            return Failure<SigningPlan>(fieldError);
        }

        if (!TryReadRequiredString(root, "requestedMode", "$", out var requestedModeText, out var propertyError))
        {
            return Failure<SigningPlan>(propertyError!);
        }

        // Matching is ordinal, so "Single" or "DUAL" is rejected. An unknown mode is reported with
        // the InvalidSignatureOrder code.
        var requestedMode = ParseSigningMode(requestedModeText);
        if (requestedMode is null)
        {
            return Fail<SigningPlan>(
                PolicyErrorCode.InvalidSignatureOrder,
                "$.requestedMode",
                "The signing mode must be 'single' or 'dual'.");
        }

        if (!TryReadRequiredString(root, "effectiveMode", "$", out var effectiveModeText, out propertyError))
        {
            return Failure<SigningPlan>(propertyError!);
        }

        var effectiveMode = ParseSigningMode(effectiveModeText);
        if (effectiveMode is null)
        {
            return Fail<SigningPlan>(
                PolicyErrorCode.InvalidSignatureOrder,
                "$.effectiveMode",
                "The effective signing mode must be 'single' or 'dual'.");
        }

        // Sections are parsed in a fixed order (legs, subject, existingSignatures). When several
        // sections are bad, only the first one's error is reported.
        var legs = ParseLegs(root, "$");
        if (!legs.IsSuccess)
        {
            return CopyFailure<SigningPlan, IReadOnlyList<SignatureLeg>>(legs);
        }

        var subject = ParseSubject(root, "$");
        if (!subject.IsSuccess)
        {
            return CopyFailure<SigningPlan, SigningSubject>(subject);
        }

        var existingSignatures = ParseExistingSignatures(root, "$");
        if (!existingSignatures.IsSuccess)
        {
            return CopyFailure<SigningPlan, ExistingSignaturePolicy>(existingSignatures);
        }

        // Any rule that relates the two modes, the legs and the subject is applied by
        // SigningPlan.TryCreateParsed, and its result is returned unchanged.
        return SigningPlan.TryCreateParsed(
            requestedMode.Value,
            effectiveMode.Value,
            legs.Value!,
            subject.Value!,
            existingSignatures.Value!);
    }

    /// <summary>
    /// An empty array succeeds with an empty list; this method checks no leg count. Each element is
    /// parsed with a zero-based index in its path, so a bad second leg reports paths under
    /// "$.legs[1]".
    /// </summary>
    private static PolicyResult<IReadOnlyList<SignatureLeg>> ParseLegs(JsonElement root, string rootPath)
    {
        if (!TryGetRequired(root, "legs", rootPath, out var value, out var error))
        {
            return Failure<IReadOnlyList<SignatureLeg>>(error!);
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            return InvalidType<IReadOnlyList<SignatureLeg>>("$.legs", "array");
        }

        var legs = new List<SignatureLeg>();
        var index = 0;
        foreach (var element in value.EnumerateArray())
        {
            var leg = ParseLeg(element, $"$.legs[{index}]");
            if (!leg.IsSuccess)
            {
                return CopyFailure<IReadOnlyList<SignatureLeg>, SignatureLeg>(leg);
            }

            legs.Add(leg.Value!);
            index++;
        }

        return PolicyResult<IReadOnlyList<SignatureLeg>>.Success(legs.AsReadOnly());
    }

    /// <summary>
    /// The allow-list check runs before the required reads. A leg with both an unknown property and
    /// a missing one therefore reports UnknownField.
    /// </summary>
    private static PolicyResult<SignatureLeg> ParseLeg(JsonElement element, string path)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return InvalidType<SignatureLeg>(path, "object");
        }

        var fieldError = ValidateFields(element, LegFields, path);
        if (fieldError is not null)
        {
            return Failure<SignatureLeg>(fieldError);
        }

        if (!TryGetRequired(element, "certificate", path, out var certificateElement, out var error))
        {
            return Failure<SignatureLeg>(error!);
        }

        var certificate = ParseCertificate(certificateElement, path + ".certificate");
        if (!certificate.IsSuccess)
        {
            return CopyFailure<SignatureLeg, CertificateRef>(certificate);
        }

        if (!TryReadRequiredString(element, "fileDigest", path, out var fileDigestText, out error))
        {
            return Failure<SignatureLeg>(error!);
        }

        // Only the exact lowercase names map. "SHA256" falls to null and is reported below under
        // InvalidSignatureOrder.
        var fileDigest = fileDigestText switch
        {
            "sha1" => FileDigestAlgorithm.Sha1,
            "sha256" => FileDigestAlgorithm.Sha256,
            _ => (FileDigestAlgorithm?)null
        };

        if (fileDigest is null)
        {
            return Fail<SignatureLeg>(
                PolicyErrorCode.InvalidSignatureOrder,
                $"{path}.fileDigest",
                "The file digest must be 'sha1' or 'sha256'.");
        }

        // Requires a JSON true or false literal. The string "true" or a number yields
        // InvalidFieldType at "<path>.append".
        if (!TryReadRequiredBoolean(element, "append", path, out var append, out error))
        {
            return Failure<SignatureLeg>(error!);
        }

        if (!TryGetRequired(element, "timestamp", path, out var timestampElement, out error))
        {
            return Failure<SignatureLeg>(error!);
        }

        var timestamp = ParseTimestamp(timestampElement, path + ".timestamp");
        if (!timestamp.IsSuccess)
        {
            return CopyFailure<SignatureLeg, TimestampPolicy>(timestamp);
        }

        return PolicyResult<SignatureLeg>.Success(SignatureLeg.Create(
            certificate.Value!,
            fileDigest.Value,
            append,
            timestamp.Value!));
    }

    /// <summary>
    /// This method maps storeLocation itself. The value rules for storeName and thumbprint are
    /// enforced by CertificateRef.TryCreate, whose first error is re-pathed below.
    /// </summary>
    private static PolicyResult<CertificateRef> ParseCertificate(JsonElement element, string path)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return InvalidType<CertificateRef>(path, "object");
        }

        var fieldError = ValidateFields(element, CertificateFields, path);
        if (fieldError is not null)
        {
            return Failure<CertificateRef>(fieldError);
        }

        if (!TryReadRequiredString(element, "storeLocation", path, out var storeLocationText, out var error))
        {
            return Failure<CertificateRef>(error!);
        }

        var storeLocation = storeLocationText switch
        {
            "currentUser" => CertificateStoreLocation.CurrentUser,
            "localMachine" => CertificateStoreLocation.LocalMachine,
            _ => (CertificateStoreLocation?)null
        };

        if (storeLocation is null)
        {
            return Fail<CertificateRef>(
                PolicyErrorCode.InvalidCertificate,
                $"{path}.storeLocation",
                "The certificate store location is unsupported.");
        }

        if (!TryReadRequiredString(element, "storeName", path, out var storeName, out error))
        {
            return Failure<CertificateRef>(error!);
        }

        if (!TryReadRequiredString(element, "thumbprint", path, out var thumbprint, out error))
        {
            return Failure<CertificateRef>(error!);
        }

        var certificate = CertificateRef.TryCreate(storeLocation.Value, storeName, thumbprint);
        if (certificate.IsSuccess)
        {
            return certificate;
        }

        // Re-roots the child's relative path under this certificate's JSON path.
        // "certificate.thumbprint" loses its leading "certificate" and keeps ".thumbprint", so
        // with path "$.legs[0].certificate" it becomes "$.legs[0].certificate.thumbprint". Child
        // paths without that prefix collapse to the certificate object's path.
        var child = certificate.Errors[0];
        var childPath = child.Path.StartsWith("certificate.", StringComparison.Ordinal)
            ? child.Path["certificate".Length..]
            : string.Empty;
        return Fail<CertificateRef>(child.Code, path + childPath, child.Message);
    }

    private static PolicyResult<TimestampPolicy> ParseTimestamp(JsonElement element, string path)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return InvalidType<TimestampPolicy>(path, "object");
        }

        var fieldError = ValidateFields(element, TimestampFields, path);
        if (fieldError is not null)
        {
            return Failure<TimestampPolicy>(fieldError);
        }

        if (!TryReadRequiredString(element, "protocol", path, out var protocol, out var error))
        {
            return Failure<TimestampPolicy>(error!);
        }

        // Ordinal comparison, so "RFC3161" is rejected as UnsafePolicy. WriteLeg always writes
        // this exact constant, so serialized plans pass.
        if (!string.Equals(protocol, "rfc3161", StringComparison.Ordinal))
        {
            return Fail<TimestampPolicy>(
                PolicyErrorCode.UnsafePolicy,
                $"{path}.protocol",
                "Only RFC3161 timestamps are supported.");
        }

        if (!TryReadRequiredString(element, "timestampDigest", path, out var digest, out error))
        {
            return Failure<TimestampPolicy>(error!);
        }

        // Only "sha256" is accepted, matching the constant WriteLeg writes. Any other value,
        // including "sha1", gives InvalidTimestampDigest.
        if (!string.Equals(digest, "sha256", StringComparison.Ordinal))
        {
            return Fail<TimestampPolicy>(
                PolicyErrorCode.InvalidTimestampDigest,
                $"{path}.timestampDigest",
                "The timestamp digest must be SHA-256.");
        }

        if (!TryReadRequiredString(element, "uri", path, out var uri, out error))
        {
            return Failure<TimestampPolicy>(error!);
        }

        // The URI text is checked by TimestampPolicy.TryCreate. Its first error keeps its code and
        // message, but the path is replaced with "<path>.uri".
        var timestamp = TimestampPolicy.TryCreate(uri);
        if (!timestamp.IsSuccess)
        {
            var child = timestamp.Errors[0];
            return Fail<TimestampPolicy>(child.Code, $"{path}.uri", child.Message);
        }

        return timestamp;
    }

    /// <summary>
    /// All three strings are read before any is interpreted, so a missing capability is reported
    /// ahead of an unknown formatFamily. The extension is passed through as read; any check on it
    /// happens in SigningSubject.TryCreateParsed.
    /// </summary>
    private static PolicyResult<SigningSubject> ParseSubject(JsonElement root, string rootPath)
    {
        if (!TryGetRequired(root, "subject", rootPath, out var element, out var rootError))
        {
            return Failure<SigningSubject>(rootError!);
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return InvalidType<SigningSubject>("$.subject", "object");
        }

        var fieldError = ValidateFields(element, SubjectFields, "$.subject");
        if (fieldError is not null)
        {
            return Failure<SigningSubject>(fieldError);
        }

        if (!TryReadRequiredString(element, "formatFamily", "$.subject", out var formatText, out rootError))
        {
            return Failure<SigningSubject>(rootError!);
        }

        if (!TryReadRequiredString(element, "extension", "$.subject", out var extension, out rootError))
        {
            return Failure<SigningSubject>(rootError!);
        }

        if (!TryReadRequiredString(element, "capability", "$.subject", out var capabilityText, out rootError))
        {
            return Failure<SigningSubject>(rootError!);
        }

        var formatFamily = ParseFormatFamily(formatText);
        if (formatFamily is null)
        {
            return Fail<SigningSubject>(
                PolicyErrorCode.UnsupportedFileType,
                "$.subject.formatFamily",
                "The subject format family is unsupported.");
        }

        var capability = ParseCapability(capabilityText);
        if (capability is null)
        {
            return Fail<SigningSubject>(
                PolicyErrorCode.UnsafePolicy,
                "$.subject.capability",
                "The signing capability is unsupported.");
        }

        return SigningSubject.TryCreateParsed(formatFamily.Value, extension, capability.Value);
    }

    private static PolicyResult<ExistingSignaturePolicy> ParseExistingSignatures(JsonElement root, string rootPath)
    {
        if (!TryGetRequired(root, "existingSignatures", rootPath, out var element, out var error))
        {
            return Failure<ExistingSignaturePolicy>(error!);
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return InvalidType<ExistingSignaturePolicy>("$.existingSignatures", "object");
        }

        var fieldError = ValidateFields(element, ExistingSignatureFields, "$.existingSignatures");
        if (fieldError is not null)
        {
            return Failure<ExistingSignaturePolicy>(fieldError);
        }

        // Loops over the same array used as the allow-list, so all six dispositions are required
        // and are checked in array order. "valid" must be "skip" and every other one "fail". For
        // example, "expired":"skip" fails as UnsafePolicy at "$.existingSignatures.expired". On
        // success the JSON values are discarded and the fixed policy is returned.
        foreach (var field in ExistingSignatureFields)
        {
            if (!TryReadRequiredString(
                element,
                field,
                "$.existingSignatures",
                out var value,
                out error))
            {
                return Failure<ExistingSignaturePolicy>(error!);
            }

            var expected = field == "valid" ? "skip" : "fail";
            if (!string.Equals(value, expected, StringComparison.Ordinal))
            {
                return Fail<ExistingSignaturePolicy>(
                    PolicyErrorCode.UnsafePolicy,
                    "$.existingSignatures." + field,
                    "The existing-signature fail-closed policy is fixed and cannot be changed.");
            }
        }

        return PolicyResult<ExistingSignaturePolicy>.Success(ExistingSignaturePolicy.CreateFixed());
    }

    /// <summary>
    /// Names are compared ordinally, so "Version" counts as unknown. A repeated name fails on its
    /// second occurrence, because seen.Add returns false. The first offending property in document
    /// order is reported, with the same code and message for both cases. Required properties that
    /// are absent are not detected here.
    /// </summary>
    private static PolicyError? ValidateFields(
        JsonElement element,
        IReadOnlyList<string> allowed,
        string path)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
            {
                return new PolicyError(
                    PolicyErrorCode.UnknownField,
                    $"{path}.{property.Name}",
                    "Unknown and duplicate properties are rejected.");
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the error path by appending the property name to the parent, e.g. "$.subject" and
    /// "extension" give "$.subject.extension". The caller's path conventions determine where the
    /// error is reported.
    /// </summary>
    private static bool TryGetRequired(
        JsonElement element,
        string name,
        string parentPath,
        out JsonElement value,
        out PolicyError? error)
    {
        if (!element.TryGetProperty(name, out value))
        {
            error = new PolicyError(
                PolicyErrorCode.MissingField,
                parentPath + "." + name,
                "A required property is missing.");
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// The out value is set to empty before any check, so it is defined on every failure path. A
    /// JSON null is treated as a wrong type, not as a missing property.
    /// </summary>
    private static bool TryReadRequiredString(
        JsonElement element,
        string name,
        string parentPath,
        out string value,
        out PolicyError? error)
    {
        value = string.Empty;
        if (!TryGetRequired(element, name, parentPath, out var child, out error))
        {
            return false;
        }

        if (child.ValueKind != JsonValueKind.String)
        {
            error = TypeError(parentPath + "." + name, "string");
            return false;
        }

        value = child.GetString()!;
        return true;
    }

    /// <summary>
    /// The same pattern as the string reader: false is assigned first, absence gives MissingField,
    /// and any non-boolean kind gives InvalidFieldType.
    /// </summary>
    private static bool TryReadRequiredBoolean(
        JsonElement element,
        string name,
        string parentPath,
        out bool value,
        out PolicyError? error)
    {
        value = false;
        if (!TryGetRequired(element, name, parentPath, out var child, out error))
        {
            return false;
        }

        if (child.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            error = TypeError(parentPath + "." + name, "boolean");
            return false;
        }

        value = child.GetBoolean();
        return true;
    }

    private static PolicyError TypeError(string path, string expected) =>
        new(PolicyErrorCode.InvalidFieldType, path, $"The property must be a JSON {expected}.");

    /// <summary>
    /// Wraps a type error as a failed result so the parsers can return it directly.
    /// </summary>
    private static PolicyResult<T> InvalidType<T>(string path, string expected)
        where T : class =>
        Failure<T>(TypeError(path, expected));

    private static PolicyResult<T> Fail<T>(
        PolicyErrorCode code,
        string path,
        string message)
        where T : class =>
        PolicyResult<T>.Failure(code, path, message);

    private static PolicyResult<T> Failure<T>(PolicyError error)
        where T : class =>
        PolicyResult<T>.Failure(error.Code, error.Path, error.Message);

    /// <summary>
    /// Keeps only the source's first error. The source must hold at least one error, which holds
    /// for every result built by PolicyResult.Failure.
    /// </summary>
    private static PolicyResult<TTarget> CopyFailure<TTarget, TSource>(
        PolicyResult<TSource> source)
        where TTarget : class
        where TSource : class =>
        Failure<TTarget>(source.Errors[0]);

    /// <summary>
    /// Property order mirrors LegFields. Protocol and timestamp digest are written as constants
    /// because they are the only values ParseTimestamp accepts. The URI is written as its
    /// OriginalString, so the text comes back as it was given rather than in normalized form.
    /// </summary>
    private static void WriteLeg(Utf8JsonWriter writer, SignatureLeg leg)
    {
        writer.WriteStartObject();
        writer.WriteStartObject("certificate");
        writer.WriteString("storeLocation", Format(leg.Certificate.StoreLocation));
        writer.WriteString("storeName", leg.Certificate.StoreName);
        writer.WriteString("thumbprint", leg.Certificate.Thumbprint);
        writer.WriteEndObject();
        writer.WriteString("fileDigest", Format(leg.FileDigest));
        writer.WriteBoolean("append", leg.Append);
        writer.WriteStartObject("timestamp");
        writer.WriteString("protocol", "rfc3161");
        writer.WriteString("timestampDigest", "sha256");
        writer.WriteString("uri", leg.Timestamp.Uri.OriginalString);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static void WriteSubject(Utf8JsonWriter writer, SigningSubject subject)
    {
        writer.WriteStartObject("subject");
        writer.WriteString("formatFamily", Format(subject.FormatFamily));
        writer.WriteString("extension", subject.Extension);
        writer.WriteString("capability", Format(subject.Capability));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the six dispositions in ExistingSignatureFields order. Parse accepts only valid=skip
    /// and the others=fail, so a policy with any other combination serializes to JSON that Parse
    /// rejects.
    /// </summary>
    private static void WriteExistingSignatures(
        Utf8JsonWriter writer,
        ExistingSignaturePolicy policy)
    {
        writer.WriteStartObject("existingSignatures");
        writer.WriteString("valid", Format(policy.Valid));
        writer.WriteString("invalid", Format(policy.Invalid));
        writer.WriteString("untrusted", Format(policy.Untrusted));
        writer.WriteString("expired", Format(policy.Expired));
        writer.WriteString("partial", Format(policy.Partial));
        writer.WriteString("malformed", Format(policy.Malformed));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Each Format throws on an undefined value. Each matching Parse method returns null instead,
    /// leaving the caller to choose the error code and path.
    /// </summary>
    private static string Format(SigningMode value) => value switch
    {
        SigningMode.Single => "single",
        SigningMode.Dual => "dual",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing mode.")
    };

    private static SigningMode? ParseSigningMode(string value) => value switch
    {
        "single" => SigningMode.Single,
        "dual" => SigningMode.Dual,
        _ => null
    };

    private static string Format(CertificateStoreLocation value) => value switch
    {
        CertificateStoreLocation.CurrentUser => "currentUser",
        CertificateStoreLocation.LocalMachine => "localMachine",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown store location.")
    };

    private static string Format(FileDigestAlgorithm value) => value switch
    {
        FileDigestAlgorithm.Sha1 => "sha1",
        FileDigestAlgorithm.Sha256 => "sha256",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown file digest.")
    };

    /// <summary>
    /// Internal rather than private, so other code in the assembly can use the same spellings for
    /// format families and capabilities.
    /// </summary>
    internal static string Format(SigningFormatFamily value) => value switch
    {
        SigningFormatFamily.PeImage => "peImage",
        SigningFormatFamily.WindowsInstaller => "windowsInstaller",
        SigningFormatFamily.Cabinet => "cabinet",
        SigningFormatFamily.Catalog => "catalog",
        SigningFormatFamily.AppPackage => "appPackage",
        SigningFormatFamily.PowerShellScript => "powerShellScript",
        SigningFormatFamily.WindowsScript => "windowsScript",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing format family.")
    };

    internal static string Format(SigningCapability value) => value switch
    {
        SigningCapability.PeImageDualCapable => "peImageDualCapable",
        SigningCapability.WindowsSipSingleOnly => "windowsSipSingleOnly",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing capability.")
    };

    /// <summary>
    /// Case-sensitive reverse of Format(SigningFormatFamily). Any spelling not listed returns null,
    /// which ParseSubject reports as UnsupportedFileType.
    /// </summary>
    private static SigningFormatFamily? ParseFormatFamily(string value) => value switch
    {
        "peImage" => SigningFormatFamily.PeImage,
        "windowsInstaller" => SigningFormatFamily.WindowsInstaller,
        "cabinet" => SigningFormatFamily.Cabinet,
        "catalog" => SigningFormatFamily.Catalog,
        "appPackage" => SigningFormatFamily.AppPackage,
        "powerShellScript" => SigningFormatFamily.PowerShellScript,
        "windowsScript" => SigningFormatFamily.WindowsScript,
        _ => null
    };

    private static SigningCapability? ParseCapability(string value) => value switch
    {
        "peImageDualCapable" => SigningCapability.PeImageDualCapable,
        "windowsSipSingleOnly" => SigningCapability.WindowsSipSingleOnly,
        _ => null
    };

    private static string Format(ExistingSignatureDisposition value) => value switch
    {
        ExistingSignatureDisposition.Skip => "skip",
        ExistingSignatureDisposition.Fail => "fail",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown existing-signature disposition.")
    };

    /// <summary>
    /// These lists only limit which names may appear. Presence is enforced separately by each
    /// TryGetRequired or TryRead call.
    /// </summary>
    private static readonly string[] RootFields =
    [
        "version",
        "requestedMode",
        "effectiveMode",
        "legs",
        "subject",
        "existingSignatures"
    ];

    private static readonly string[] LegFields =
    [
        "certificate",
        "fileDigest",
        "append",
        "timestamp"
    ];

    private static readonly string[] CertificateFields =
    [
        "storeLocation",
        "storeName",
        "thumbprint"
    ];

    private static readonly string[] TimestampFields =
    [
        "protocol",
        "timestampDigest",
        "uri"
    ];

    private static readonly string[] SubjectFields =
    [
        "formatFamily",
        "extension",
        "capability"
    ];

    /// <summary>
    /// Also drives the required-read loop in ParseExistingSignatures, so the array order decides
    /// which wrong disposition is reported first.
    /// </summary>
    private static readonly string[] ExistingSignatureFields =
    [
        "valid",
        "invalid",
        "untrusted",
        "expired",
        "partial",
        "malformed"
    ];
}

/// <summary>
/// Path uses the "$"-rooted dotted and indexed form built by the parser, e.g.
/// "$.legs[0].timestamp.uri".
/// </summary>
public sealed record PolicyError(
    PolicyErrorCode Code,
    string Path,
    string Message)
{
    public override string ToString() =>
        $"{Code} at {Path}: {Message}";
}

/// <summary>
/// Either a value with no errors, or no value with exactly one error. Both factories are internal,
/// so outside code can only read results.
/// </summary>
public sealed class PolicyResult<T>
    where T : class
{
    private PolicyResult(T? value, IReadOnlyList<PolicyError> errors)
    {
        Value = value;
        Errors = errors;
    }

    /// <summary>
    /// Requires both a non-null value and an empty error list. A failure always has a null Value,
    /// and callers use the null-forgiving Value! only after this check.
    /// </summary>
    public bool IsSuccess => Value is not null && Errors.Count == 0;

    public T? Value { get; }

    public IReadOnlyList<PolicyError> Errors { get; }

    internal static PolicyResult<T> Success(T value) =>
        new(value, Array.Empty<PolicyError>());

    internal static PolicyResult<T> Failure(
        PolicyErrorCode code,
        string path,
        string message) =>
        new(null, Array.AsReadOnly(new[] { new PolicyError(code, path, message) }));
}

/// <summary>
/// The private constructor makes TryCreate the only way to build an instance, so every instance has
/// passed its store and thumbprint checks.
/// </summary>
public sealed class CertificateRef
{
    private CertificateRef(
        CertificateStoreLocation storeLocation,
        string storeName,
        string thumbprint)
    {
        StoreLocation = storeLocation;
        StoreName = storeName;
        Thumbprint = thumbprint;
    }

    public CertificateStoreLocation StoreLocation { get; }

    public string StoreName { get; }

    public string Thumbprint { get; }

    public static PolicyResult<CertificateRef> TryCreate(
        CertificateStoreLocation storeLocation,
        string storeName,
        string thumbprint)
    {
        // Guards against values outside the enum, such as a cast like (CertificateStoreLocation)99
        // from other callers. Parse has already mapped the text to a defined value.
        if (!Enum.IsDefined(storeLocation))
        {
            return PolicyResult<CertificateRef>.Failure(
                PolicyErrorCode.InvalidCertificate,
                "certificate.storeLocation",
                "The certificate store location is unsupported.");
        }

        // Ordinal comparison, so "my" or "MY" is rejected. The store name is kept exactly as "My".
        if (!string.Equals(storeName, "My", StringComparison.Ordinal))
        {
            return PolicyResult<CertificateRef>.Failure(
                PolicyErrorCode.InvalidCertificate,
                "certificate.storeName",
                "Only the exact personal certificate store name 'My' is supported.");
        }

        if (!IsFullSha1Thumbprint(thumbprint))
        {
            return PolicyResult<CertificateRef>.Failure(
                PolicyErrorCode.InvalidCertificate,
                "certificate.thumbprint",
                "A full 40-character hexadecimal certificate thumbprint is required.");
        }

        // Stores the thumbprint upper-cased, so lowercase input is kept as the uppercase form and
        // Serialize writes that form back out.
        return PolicyResult<CertificateRef>.Success(
            new CertificateRef(storeLocation, storeName, thumbprint.ToUpperInvariant()));
    }

    /// <summary>
    /// Requires exactly 40 characters, each 0-9, a-f or A-F; 40 hex characters encode the 20 bytes
    /// of a SHA-1 hash. Spaces or colon separators make the length or the digit check fail.
    /// </summary>
    private static bool IsFullSha1Thumbprint(string? thumbprint)
    {
        if (thumbprint is null || thumbprint.Length != 40)
        {
            return false;
        }

        foreach (var character in thumbprint)
        {
            if (!Uri.IsHexDigit(character))
            {
                return false;
            }
        }

        return true;
    }
}
