/*
 * IOException that wraps another exception, keeping its message and cause.
 */
using System;
using System.IO;

namespace Brivizo;

public sealed class MutationPreflightFailure(Exception inner) : IOException(inner.Message, inner);
