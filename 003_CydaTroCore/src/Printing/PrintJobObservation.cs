using System;

namespace CydaTro.Core.Printing;

/// <summary>One poll's evidence. Null <see cref="JobStatus"/> + null <see cref="ReadFault"/> = job no
/// longer in the queue. A non-null <see cref="ReadFault"/> means the job could not be read
/// (access denied/unknown), which is kept distinct from the job having left the queue.</summary>
public sealed record PrintJobObservation(
    DateTimeOffset AtUtc, bool SpoolerRunning, bool PrinterOffline, Win32JobStatus? JobStatus, PrintFault? ReadFault = null);
