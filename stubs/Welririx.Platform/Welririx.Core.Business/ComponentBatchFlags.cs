// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Business
{
    /// <summary>Flags that put a component (or the access user) into a batch mode.</summary>
    [Flags]
    public enum ComponentBatchFlags : long
    {
        None = 0,
        Batch = 1L << 0,
        BillRunBatch = 1L << 1,
        BillGeneration = 1L << 2,
        BordBlocker = 1L << 3,
        CheckLastBatchUpdated = 1L << 4,
        CheckSecurity = 1L << 5,
        Clone = 1L << 6,
        DataIsolated = 1L << 7,
        DesignerReplicationMode = 1L << 8,
        DesktopBatchTransaction = 1L << 9,
        DoNotCheckIsActive = 1L << 10,
        ForceSelectAccount = 1L << 11,
        GenerateException = 1L << 12,
        InitialValuePopulated = 1L << 13,
        InitializeNewComponent = 1L << 14,
        LoggingDisabled = 1L << 15,
        Reinitialize = 1L << 16,
        SkipGetComponentPermission = 1L << 17,
        SkipValidation = 1L << 18,
        SQLSkipAuditForBatch = 1L << 19,
        ThrowExceptionIfFkAndPkAreEqual = 1L << 20,
        UseBusinessConditions = 1L << 21,
        UseSchema = 1L << 22,
        UseWorker = 1L << 23,
        VoidConvenienceFees = 1L << 24
    }
}
