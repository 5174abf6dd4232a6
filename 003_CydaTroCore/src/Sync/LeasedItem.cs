namespace CydaTro.Core.Sync;

// A leased outbox item together with its payload and the lease owner.
public sealed record LeasedItem(OutboxItem Item, string PayloadJson, string LeaseOwner);
