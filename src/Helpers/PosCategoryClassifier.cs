/*
 * Maps free-text product details to a taxonomy leaf slug. It first merges the category, name and
 * SKU into one lowercase, space-separated string. It then tests keyword rules in a fixed order,
 * and the first rule that matches decides the result. Rule order is what settles conflicts: tools,
 * sanitation, furniture and wax are checked before pedicure, care, art, extensions, dip and
 * polish. When no rule matches, the raw category name alone is looked up in a table of legacy
 * shelf names, and null means unclassified.
 */
using dalsaNo.Helpers;

namespace dalsaNo.Helpers;

/// <summary>Assigns POS taxonomy from product name, SKU, and legacy OpenCart category names.</summary>
public static class PosCategoryClassifier
{
    /// <summary>
    /// The category name leads the merged text and counts like any other word. With category
    /// "Tools" and name "Gel Brush", the blob is "tools gel brush", which reaches tools-brushes
    /// before any gel rule can see it.
    /// </summary>
    public static string? Classify(string? name, string? sku, string? categoryName)
    {
        // Null parts interpolate as empty strings and Normalize collapses the leftover spaces, so
        // all-null input yields an empty blob and the method returns null.
        var blob = Normalize($"{categoryName} {name} {sku}");
        if (blob.Length == 0)
            return null;

        // The word ceramic is not enough on its own; it needs a companion token such as bit. The
        // other tokens are plain substrings and can also match inside longer words.
        if (ContainsAny(blob, "carbide", "e file", "efile", "nail drill", "drill bit", "handpiece", "drill machine",
                "dust collector", "control box", "probit") ||
            (blob.Contains("ceramic") && ContainsAny(blob, "medicool", "bit")))
            return "tools-efiles";

        // The padded " led " test matches only a led that sits between other words; a blob that
        // starts or ends with led misses it.
        if (ContainsAny(blob, "uv lamp", "led lamp", "led light", "cure lamp", "nail lamp", "omni light") ||
            (blob.Contains(" led ") && blob.Contains("light")))
            return "tools-lamps";

        if (ContainsAny(blob, "acrylic brush", "gel brush", "art brush", "kolinsky", "sculpting brush"))
            return "tools-brushes";

        // Care words veto the implement words. For example, "cuticle remover pusher" skips this
        // rule and later lands on nail-care-cuticle through the cuticle remover phrase.
        if (ContainsAny(blob, "nipper", "pusher", "clipper", "cuticle cutter") &&
            !ContainsAny(blob, "oil", "cream", "remover"))
            return "tools-implements";

        if (ContainsAny(blob, "nail file", "diamond file", "buffer", "sanding band", "emery", "sculpting tool"))
            return "tools-implements";

        if (ContainsAny(blob, "barbicide", "disinfect", "steriliz", "autoclave"))
            return "sanitation-disinfect";
        // ppe is tested as a whole word because the substring also occurs inside words such as
        // "zipper". Anything mentioning collagen skips this bucket and moves on toward the
        // pedicure rules.
        if ((HasWord(blob, "ppe") || ContainsAny(blob, "glove", "table paper", "nail wipe", "esthetic wipe", "beauty wipe", "gauze",
                "cotton round", "cotton ball", "face mask", "surgical mask", "shoe cover", "bouffant", "disposable")) &&
            !ContainsAny(blob, "collagen"))
            return "sanitation-ppe";

        // A chair that mentions pedicure or pedi counts here, which is also why the later pedicure
        // catch-all excludes chair.
        if (ContainsAny(blob, "pedicure chair", "pedi chair", "spa chair") ||
            (ContainsAny(blob, "pedicure", "pedi") && blob.Contains("chair")))
            return "furniture-pedi-chairs";
        if (ContainsAny(blob, "manicure table", "nail table", "manicure station", "nail station"))
            return "furniture-tables";
        if (ContainsAny(blob, "nail stool", "technician chair", "tech stool", "client chair"))
            return "furniture-chairs";

        // Massage candles before hair-removal wax.
        if (IsMassageCandle(blob))
            return "wax-massage-candles";

        // A plain candle with the bare word wax fails the wax-word test inside IsWaxing, because
        // that test refuses any blob containing candle.
        if (IsWaxing(blob))
            return "wax-hair-removal";

        if (ContainsAny(blob, "cuticle oil", "cuticle cream", "cuticle remover"))
            return "nail-care-cuticle";

        // Pedicure bucket.
        if (ContainsAny(blob, "callus", "massage butter", "massage cream", "body cream", "butter lotion",
                "foot lotion", "foot cream", "collagen sock"))
            return "pedi-callus-lotion";
        // Soak and scrub phrases are checked before kits, so a kit that names a foot soak is filed
        // here.
        if (ContainsAny(blob, "foot soak", "salt soak", "sugar scrub", "moisture mask", "spa mask", "brilliant mask",
                "ocean salt", "dead sea", "fizz bomb", "pedicure bomb"))
            return "pedi-soaks-scrubs";
        // Step counts such as 5in1 count as a kit only alongside a spa-type word. A bare "5in1"
        // with none of those words keeps falling through.
        if (ContainsAny(blob, "pedicure kit", "pedi kit", "spa kit", "bare soak", "voesh", "lapalm") ||
            (ContainsAny(blob, "4in1", "5in1", "6in1", "9in1", "4 in 1", "5 in 1", "9 in 1") &&
                ContainsAny(blob, "pedi", "spa", "collagen", "kit")))
            return "pedi-kits";
        // The trailing space in "pedi " matches pedi followed by another word, but not pedicure
        // and not a blob that ends in pedi. Gel, polish and chair veto this rule so those items
        // reach later rules.
        if (ContainsAny(blob, "pedicure", "pedi ") && !ContainsAny(blob, "gel", "polish", "chair"))
            return "pedi-kits";

        // Nail care (not pedicure).
        if (ContainsAny(blob, "hand cream", "strengthener", "nail treatment", "nail repair", "keratin", "growth oil"))
            return "nail-care-treatments";

        // Art / finish
        if (ContainsAny(blob, "stamping plate", "stamper"))
            return "nail-art-stamping";
        // "foil gel" is exempt here and later lands on gel colors through the whole-word gel test.
        if (ContainsAny(blob, "foil", "decal", "sticker", "nail wrap") && !blob.Contains("foil gel"))
            return "nail-art-foils-decals";
        if (ContainsAny(blob, "press on"))
            return "extensions-press-ons";

        // Extensions / dip
        if (ContainsAny(blob, "nail tip", "dual form", "sculpting form", "nail form", "tip box", "clear tip",
                "box of tips", "refill bag", "gel-x", "gel x") &&
            !ContainsAny(blob, "extend gel", "gelcoat", "primer", "soft gel"))
            return "extensions-tips-forms";
        if (ContainsAny(blob, "builder gel", "polygel", "hard gel", "structure gel", "extend gel", "soft gel builder"))
            return "extensions-builder-gel";
        // Base, top and sealer count here only when dip is a whole word, so "dip top coat" is
        // filed before the general base and top coat rule.
        if (ContainsAny(blob, "dip liquid", "activator", "brush saver") ||
            (HasWord(blob, "dip") && ContainsAny(blob, "base", "top", "sealer")))
            return "dip-liquids";
        // A whole-word chisel counts as dip unless gel or lacquer also appears.
        if (ContainsAny(blob, "dipping", "dip powder", "dip color", "color powder", "sns") || HasWord(blob, "dip") ||
            (HasWord(blob, "chisel") && !HasWord(blob, "gel") && !blob.Contains("lacquer")))
            return "dip-colors";
        // Acrylic brushes have already gone to tools-brushes, so this rule sees only acrylic
        // systems and anything else naming acrylic.
        if (ContainsAny(blob, "monomer", "acrylic", "sculpting liquid", "sculpting powder"))
            return "extensions-acrylic";

        // Prep is checked before base and top coats, so "gel base primer" is filed as prep.
        if (ContainsAny(blob, "dehydrator", "primer", "bonder", "ph bond", "nail prep"))
            return "nail-polish-prep";
        if (ContainsAny(blob, "base coat", "top coat", "no wipe", "matte top", "base top", "gel base", "gel top", "base refill", "top refill", "gelcoat"))
            return "nail-polish-base-top";
        if (ContainsAny(blob, "spider gel"))
            return "nail-art-chrome-glitter";

        // Lacquer before generic gel tags.
        if (ContainsAny(blob, "gel lacquer", "gel-lacquer") &&
            !ContainsAny(blob, "soak-off", "soak off", "gel enamel"))
            return "nail-polish-lacquer";

        // Catalog gel colors (line codes, duo packs, vendor names).
        if (HasWord(blob, "gel") || HasWord(blob, "dnd") ||
            ContainsAny(blob, "duo pack", "mermaid", "dc platinum", "kiara", "igel", "wavegel", "opi gc",
                "matching color", "gel polish", "gelcolor", "gel color", "shellac", "gelish", "soft gel", "soak off") ||
            (blob.Contains("opi") && (blob.Contains(" g ") ||
                                      blob.EndsWith(" g", StringComparison.Ordinal))))
            return "nail-polish-gel-colors";

        // Chrome and glitter are reached only when no gel word matched, so "chrome gel" is filed
        // as a gel color instead.
        if (ContainsAny(blob, "chrome", "cat eye", "cateye", "glitter", "pigment"))
            return "nail-art-chrome-glitter";

        // Lacquer or polish wording with gel as a whole word never reaches here. The other branch
        // needs a specific brand token together with single-letter or short code tokens.
        if ((ContainsAny(blob, "nail lacquer", "lacquer", "nail polish") && !HasWord(blob, "gel")) ||
            (blob.Contains("opi") && (blob.Contains(" r ") ||
                                      blob.EndsWith(" r", StringComparison.Ordinal) ||
                                      blob.Contains(" is ") ||
                                      blob.EndsWith(" is", StringComparison.Ordinal) ||
                                      blob.Contains("isl"))))
            return "nail-polish-lacquer";

        // Fallback: legacy shelf name
        return MapLegacyShelf(categoryName);
    }

    /// <summary>Map old OpenCart display names onto taxonomy slugs.</summary>
    public static string? MapLegacyShelf(string? categoryName)
    {
        // The match is on the whole normalized name, not on substrings. Punctuation has already
        // become spaces, so "Mani/Pedi" arrives as "mani pedi". Unknown or empty names return
        // null.
        var n = Normalize(categoryName);
        return n switch
        {
            "gel polish" or "gel & polish" or "gel duo pack" or "gel and polish" or "gel polish lacquer"
                or "polish" or "duo pack" => "nail-polish-gel-colors",
            "dipping powder" or "powder" or "dipping powder accessory" or "acrylic dipping powder" => "dip-colors",
            "cuticle nipper" or "tools" or "tool" or "nipper pusher" => "tools-implements",
            "carbide bits" or "drill machine" => "tools-efiles",
            "care" or "aftercare" => "nail-care-cuticle",
            "pedicure" or "pedi" or "mani/pedi" or "mani pedi" or "spa" => "pedi-kits",
            "pedicure chair" or "spa chair" => "furniture-pedi-chairs",
            _ => null
        };
    }

    /// <summary>
    /// Step kits and pedi bombs are excluded even when they mention candle oil, so they fall
    /// through to the pedicure rules.
    /// </summary>
    private static bool IsMassageCandle(string blob) =>
        !ContainsAny(blob, "steps kit", "step kit", "pedi bomb") &&
        (ContainsAny(blob, "massage candle", "oil candle", "candle oil") ||
         (blob.Contains("tea light") && blob.Contains("candle")));

    /// <summary>Hair-removal wax and supplies; excludes massage candles and nail tools.</summary>
    private static bool IsWaxing(string blob)
    {
        // Nail products and other hair-removal methods are rejected before any wax keyword can
        // claim them.
        if (ContainsAny(blob,
                "gel polish", "shellac", "dip powder", "acrylic powder",
                "dermaplaning", "electrolysis", "body mist", "bleaching", "razor"))
            return false;
        // Tweezers count as waxing only when wax or beeswax is also named.
        if (blob.Contains("tweezer") && !ContainsAny(blob, "wax", "beeswax"))
            return false;

        // Stems such as "epilat" and "steriliz" elsewhere catch several word endings at once, for
        // example epilator and epilation.
        if (ContainsAny(blob,
                "paraffin", "parafin", "hard wax", "soft wax", "cream wax", "film wax", "honey wax", "honee",
                "glitter wax", "wax bead", "wax bean", "pebble wax", "waxing", "wax warmer", "wax pot",
                "wax heater", "wax kit", "wax roll", "wax stick", "wax collar", "wax strip", "strip wax",
                "wax remover", "muslin", "rosin", "lets wax", "beeswax", "hair removal", "hair remover",
                "depilatory", "epilat", "sugaring", "sugar bare", "pre epilation", "pre hon", "no bump",
                "cloth strip", "cloth roll"))
            return true;
        // Whole-word wax catches leftovers like "wax refill" but never a blob containing candle.
        if (HasWord(blob, "wax") && !blob.Contains("candle"))
            return true;

        // A recognized brand alone is not enough; it also needs one of these accessory or product
        // words.
        if (IsWaxBrand(blob) && ContainsAny(blob,
                "warmer", "waxer", "azulene", "ingrown", "prep", "restore", "soothe", "applicator",
                "roller head", "mitt", "microwave", "collar", "refill can", "slow grow", "sure clean",
                "protector", "honey", "brazilian", "thermo sleeve", "absorb", "surface cleanser"))
            return true;

        return false;
    }

    private static bool IsWaxBrand(string blob) =>
        HasWord(blob, "gigi") || blob.Contains("clean easy") || blob.Contains("satin smooth") || HasWord(blob, "depileve");

    /// <summary>
    /// Tokens are matched as ordinal substrings of the normalized blob, so only lowercase letters,
    /// digits and single spaces in a token can ever match.
    /// </summary>
    private static bool ContainsAny(string blob, params string[] tokens) =>
        tokens.Any(t => blob.Contains(t, StringComparison.Ordinal));

    /// <summary>
    /// The four cases cover a word in the middle, at the start, at the end, or as the entire blob.
    /// For example, gel matches "soak gel" and "gel polish" but not "angel" or "gelish".
    /// </summary>
    private static bool HasWord(string blob, string word) =>
        blob.Contains(" " + word + " ", StringComparison.Ordinal) ||
        blob.StartsWith(word + " ", StringComparison.Ordinal) ||
        blob.EndsWith(" " + word, StringComparison.Ordinal) ||
        string.Equals(blob, word, StringComparison.Ordinal);

    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        // Every character that is not a letter or digit becomes a space, and the split and join
        // collapse runs of spaces. For example, "Gel-X  Tips!" becomes "gel x tips".
        var chars = text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray();
        return string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
