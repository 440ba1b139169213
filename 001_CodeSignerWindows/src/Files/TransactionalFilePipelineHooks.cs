/*
 * Holds a required after-commit callback and an optional before-commit callback taking a string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace CodeSigner.Windows.Files;

internal sealed record TransactionalFilePipelineHooks(
    Action AfterCommit,
    Action<string>? BeforeCommit = null);
