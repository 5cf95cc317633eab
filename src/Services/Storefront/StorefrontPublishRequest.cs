namespace dalsaNo.Services.Storefront;

/// <summary>
/// The storefront publish request: the shop's settings, content and catalogue.
/// </summary>
public sealed class StorefrontPublishRequest
{
    /// <summary>
    /// The publish payload. Strings without a default may be null, while Slug, StoreName, StoreId
    /// and the lists default to empty instead.
    /// </summary>
    public bool Enabled { get; set; }

    public string StoreId { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string Address { get; set; }
    public string Phone { get; set; }
    /// <summary>
    /// Inline base64 image data rather than a link, like the other image fields here.
    /// </summary>
    public string LogoBase64 { get; set; }
    public string PayoutAccountId { get; set; }
    public bool OfferPickup { get; set; } = true;
    public bool OfferCurbside { get; set; } = true;
    public bool OfferShip { get; set; }
    /// <summary>
    /// Fees and thresholds are plain decimals with no range checks here; zero is the default when
    /// unset.
    /// </summary>
    public decimal ShipFee { get; set; }
    public decimal FreeShipMinimum { get; set; }
    public bool OfferDelivery { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal DeliveryRadiusMiles { get; set; }
    public string Hours { get; set; }
    public string Banner { get; set; }
    public string Privacy { get; set; }
    public string ReturnPolicy { get; set; }
    public IReadOnlyList<StorefrontSlideRow> Slides { get; set; } = Array.Empty<StorefrontSlideRow>();
    public IReadOnlyList<StorefrontCategoryBannerRow> CategoryBanners { get; set; } = Array.Empty<StorefrontCategoryBannerRow>();
    public IReadOnlyList<StorefrontCategoryGroupRow> CategoryGroups { get; set; } = Array.Empty<StorefrontCategoryGroupRow>();
    public IReadOnlyList<StorefrontPromotionRow> Promotions { get; set; } = Array.Empty<StorefrontPromotionRow>();
    public StorefrontMerch Merch { get; set; } = new();
    public IReadOnlyList<StorefrontProductRow> Products { get; set; } = Array.Empty<StorefrontProductRow>();
}

public sealed class StorefrontSlideRow
{
    public string Caption { get; set; }
    public string ImageBase64 { get; set; }
    /// <summary>
    /// The MIME type for ImageBase64.
    /// </summary>
    public string ContentType { get; set; }
}

/// <summary>
/// One category's picture, keyed by category name.
/// </summary>
public sealed class StorefrontCategoryBannerRow
{
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; }
    public string ImageBase64 { get; set; }
    public string ContentType { get; set; }
}

/// <summary>
/// A named group of categories for the storefront's navigation.
/// </summary>
public sealed class StorefrontCategoryGroupRow
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Category names as listed in the products' CategoryName.
    /// </summary>
    public List<string> Children { get; set; } = new();
}

public sealed class StorefrontProductRow
{
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// UPC, EAN, retail barcode, GTIN — whatever the store scans.
    /// </summary>
    public string Barcode { get; set; }

    /// <summary>The manufacturer.</summary>
    public string Brand { get; set; }

    /// <summary>The tenant's own product kind.</summary>
    public string ProductType { get; set; }

    public string Description { get; set; }
    /// <summary>
    /// Quantity is decimal so fractional stock can be sent.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>
    /// What the store buys the product in at.
    /// </summary>
    public decimal WholesalePrice { get; set; }
    public decimal Quantity { get; set; }
    public bool IsActive { get; set; }
    public string CategoryName { get; set; }
    /// <summary>
    /// Sort key for the category on the storefront.
    /// </summary>
    public int CategorySort { get; set; }
    public string ImageUrl { get; set; }

    /// <summary>
    /// The product's own picture as inline base64.
    /// </summary>
    public string ImageBase64 { get; set; }
}

public sealed class StorefrontPromotionRow
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; }
    /// <summary>
    /// The Kind decides which of the amount fields below applies; the defaults are a percentage-off
    /// promotion and buy 1 get 1.
    /// </summary>
    public string Kind { get; set; } = "PercentOff";
    public string Description { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal BuyQty { get; set; } = 1;
    public decimal GetQty { get; set; } = 1;

    /// <summary>A fixed amount off.</summary>
    public decimal AmountOff { get; set; }

    /// <summary>
    /// The cart has to reach this before the discount applies.
    /// </summary>
    public decimal MinSubtotal { get; set; }

    /// <summary>Zero means no cap.</summary>
    public decimal MaxDiscount { get; set; }

    /// <summary>
    /// Null or empty leaves the promotion unscoped to a brand, as far as this type shows.
    /// </summary>
    public string ScopeBrand { get; set; }
    public string ScopeCategory { get; set; }
    public bool AutoApply { get; set; }
}
