/*
 * Immutable records for a shop catalog, holding an availability flag and its offers.
 */
using System.Collections.Generic;

namespace TellaDex.Platform;

public sealed record ShopOffer(string Id, string Name, string Kind, long? QuotaBytes, bool Unlimited);

public sealed record ShopCatalog(bool Available, IReadOnlyList<ShopOffer> Offers);
