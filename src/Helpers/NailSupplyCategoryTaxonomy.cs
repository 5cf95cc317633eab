/*
 * Declares a fixed two-level catalog tree of departments, each holding leaf sub-categories, with
 * every node identified by a slug. Roots is built once at type initialization through the Dept and
 * Leaf factories. Departments carry explicit sort orders, while every leaf gets 0, so the order
 * among sibling leaves comes only from their position in the list. AllNodes flattens the tree for
 * callers that need every slug. The leaf slugs are the same strings that PosCategoryClassifier
 * returns, so renaming a slug here requires the matching change there.
 */
using System.Collections.Generic;

namespace dalsaNo.Helpers;

/// <summary>
/// Professional nail-supply departments and sub-categories for OpenCart / POS catalogs.
/// Full-store classifier: nail, pedicure, wax, sanitation.
/// </summary>
public static class NailSupplyCategoryTaxonomy
{
    /// <summary>
    /// Leaves have an empty Children list. Record equality compares Children with the list's
    /// default equality, which is reference equality, so two separately built nodes with identical
    /// contents are not equal.
    /// </summary>
    public sealed record Node(
        string Slug,
        string Name,
        string Description,
        int SortOrder,
        IReadOnlyList<Node> Children);

    /// <summary>
    /// Department sort orders leave gaps, for example 65 and 68 between 60 and 70, so another
    /// department can take an in-between value without renumbering the rest.
    /// </summary>
    public static IReadOnlyList<Node> Roots { get; } =
    [
        Dept("nail-polish", "Nail Polish", "Gel, lacquer, base, top, and prep", 10,
            Leaf("nail-polish-gel-colors", "Gel Polish Colors", "Soak-off and soft gel colors"),
            Leaf("nail-polish-lacquer", "Nail Lacquer", "Classic polish"),
            Leaf("nail-polish-base-top", "Base & Top Coats", "Bases, tops, finishers"),
            Leaf("nail-polish-prep", "Primer & Prep", "Primers, dehydrators, bonders")),

        Dept("nail-extensions", "Extensions", "Tips, builder gel, acrylic, press-ons", 20,
            Leaf("extensions-tips-forms", "Tips & Forms", "Tips, forms, dual molds"),
            Leaf("extensions-builder-gel", "Builder Gels", "Builder, polygel, hard gel"),
            Leaf("extensions-acrylic", "Acrylic Systems", "Powder and monomer"),
            Leaf("extensions-press-ons", "Press-Ons", "Press-on nails and kits")),

        Dept("dip-powder", "Dip Powder", "Dip colors and liquids", 30,
            Leaf("dip-colors", "Dip Colors", "Dip powder colors and kits"),
            Leaf("dip-liquids", "Dip Liquids", "Base, activator, sealer")),

        Dept("nail-art", "Nail Art", "Chrome, foils, stamping", 40,
            Leaf("nail-art-chrome-glitter", "Chrome & Glitter", "Chrome, pigments, glitter"),
            Leaf("nail-art-foils-decals", "Foils & Decals", "Foils, stickers, decals"),
            Leaf("nail-art-stamping", "Stamping", "Plates, stampers, art tools")),

        Dept("nail-tools", "Tools", "Lamps, e-files, implements, brushes", 50,
            Leaf("tools-lamps", "Lamps & Cure", "LED and UV lamps"),
            Leaf("tools-efiles", "E-Files & Bits", "Drills, handpieces, bits"),
            Leaf("tools-implements", "Implements & Files", "Nippers, pushers, files"),
            Leaf("tools-brushes", "Brushes", "Gel, acrylic, and art brushes")),

        Dept("nail-care", "Nail Care", "Cuticle, treatments, and hand care", 60,
            Leaf("nail-care-cuticle", "Cuticle Care", "Oils and cuticle removers"),
            Leaf("nail-care-treatments", "Treatments", "Strengtheners, repair, hand cream")),

        Dept("pedicure-spa", "Pedicure", "Spa kits, soaks, callus, and foot care", 65,
            Leaf("pedi-kits", "Spa Kits", "4-in-1, 5-in-1, Voesh, Posh, Bare Soak trays"),
            Leaf("pedi-soaks-scrubs", "Soaks & Scrubs", "Foot soak, sugar scrub, mask, bombs"),
            Leaf("pedi-callus-lotion", "Callus & Lotion", "Callus, butter, lotion, collagen socks")),

        // Wax dept: massage candles + hair-removal wax.
        Dept("wax", "Wax", "Massage candles and hair-removal wax", 68,
            Leaf("wax-massage-candles", "Massage Candles", "Massage oil candles and tea lights"),
            Leaf("wax-hair-removal", "Waxing", "Hard wax, soft wax, warmers, strips, and paraffin")),

        Dept("sanitation", "Sanitation", "Disinfectants and disposables", 70,
            Leaf("sanitation-disinfect", "Disinfectants", "Barbicide, sprays, sterilizers"),
            Leaf("sanitation-ppe", "PPE & Disposable", "Gloves, masks, table paper")),

        Dept("furniture-spa", "Furniture", "Tables, chairs, spa equipment", 80,
            Leaf("furniture-tables", "Tables & Stations", "Mani tables and desks"),
            Leaf("furniture-chairs", "Chairs & Stools", "Tech and client seating"),
            Leaf("furniture-pedi-chairs", "Pedicure Chairs", "Spa chairs and pedicure thrones"))
    ];

    /// <summary>
    /// The walk is lazy and re-reads Roots on every enumeration. It goes only two levels deep and
    /// yields each department immediately before its own leaves: nail-polish, then its four leaves,
    /// then nail-extensions, and so on.
    /// </summary>
    public static IEnumerable<Node> AllNodes()
    {
        foreach (var root in Roots)
        {
            yield return root;
            foreach (var c in root.Children)
                yield return c;
        }
    }

    /// <summary>
    /// The params array is stored directly as the Children list, with no copy made.
    /// </summary>
    private static Node Dept(string slug, string name, string desc, int sort, params Node[] children) =>
        new(slug, name, desc, sort, children);

    /// <summary>
    /// Leaves get sort order 0 and an empty collection rather than null, so callers can iterate
    /// Children without a null check.
    /// </summary>
    private static Node Leaf(string slug, string name, string desc) =>
        new(slug, name, desc, 0, []);
}
