/*
 * Holds the built-in colour, brand-group and brand lists as static read-only data and hands out
 * copies of them through CreateDefaults. Brands is not written out by hand: it is built once, when
 * the type initialises, by flattening BrandTable so that each brand name becomes a BrandOption
 * tagged with its group. CreateDefaults copies each static list with ToList, so a caller can add
 * to or remove from the returned PresetData lists without changing the shared defaults that later
 * calls copy again.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorviNor.Desktop.Models;

/// <summary>
/// The starting colour, brand and group lists, offered when a shop has created
/// no presets of its own.
/// </summary>
public static class PresetLists
{
    /// <summary>Every preset offered when a shop has created none of its own.</summary>
    public static PresetData CreateDefaults() => new()
    {
        Colours = Colours.ToList(),
        BrandGroups = BrandGroups.ToList(),
        Brands = Brands.ToList()
    };

    /// <summary>
    /// Each option pairs a display name with a style string. The first entries hold plain hex
    /// colours. The patterned ones, from Multi Colour onward, hold CSS gradient background
    /// expressions, some with several layers and a tile size. Whatever renders or edits this value
    /// therefore cannot assume it is a single hex code.
    /// </summary>
    public static readonly IReadOnlyList<ColourOption> Colours = new List<ColourOption>
    {
        new("Black", "#111111"),
        new("White", "#f7f7f7"),
        new("Off White", "#f1ecdf"),
        new("Cream", "#fff0c8"),
        new("Beige", "#d6bd92"),
        new("Khaki", "#c3b091"),
        new("Tan", "#b98754"),
        new("Brown", "#75452b"),
        new("Dark Brown", "#4a2a18"),
        new("Light Grey", "#c3c7cc"),
        new("Grey", "#808080"),
        new("Dark Grey", "#454a50"),
        new("Silver", "#b9c1c9"),
        new("Navy", "#163665"),
        new("Blue", "#2477e8"),
        new("Royal Blue", "#2a4fd6"),
        new("Light Blue", "#8fd0f0"),
        new("Turquoise", "#2ec4c4"),
        new("Teal", "#0f7c7c"),
        new("Green", "#28a65a"),
        new("Dark Green", "#1d5b36"),
        new("Emerald", "#0f9d6b"),
        new("Olive", "#747636"),
        new("Mint", "#a8e6c8"),
        new("Maroon", "#781d2b"),
        new("Red", "#e33131"),
        new("Pink", "#ee82ac"),
        new("Dusty Pink", "#d8a1a8"),
        new("Peach", "#ffc2a1"),
        new("Orange", "#ff8a22"),
        new("Yellow", "#f3d72f"),
        new("Mustard", "#d4a017"),
        new("Gold", "#d6a92e"),
        new("Purple", "#8147d9"),
        new("Lavender", "#c4b1f0"),
        new("Lilac", "#b98fd0"),
        new("Multi Colour", "linear-gradient(90deg,#f44336,#ffeb3b,#4caf50,#2196f3,#9c27b0)"),
        new("Stripe", "repeating-linear-gradient(90deg,#1d4f7c 0 6px,#f2f2f2 6px 12px)"),
        new("Check", "repeating-conic-gradient(#1d4f7c 0 25%,#f2f2f2 0 50%) 0 0/14px 14px"),
        new("Floral / Print", "radial-gradient(circle at 30% 30%,#ee82ac 0 18%,transparent 19%),radial-gradient(circle at 70% 65%,#f3d72f 0 16%,transparent 17%),#3c8d5a"),
        new("Batik", "repeating-radial-gradient(circle at 50% 50%,#7a3b1d 0 4px,#d6a92e 4px 8px,#1d4f7c 8px 12px)"),
        new("Polka Dot", "radial-gradient(circle,#f7f7f7 0 22%,transparent 24%) 0 0/12px 12px,#163665"),
        new("Camouflage", "radial-gradient(circle at 25% 30%,#4a5a2a 0 22%,transparent 23%),radial-gradient(circle at 70% 70%,#2f3a1d 0 25%,transparent 26%),#7b7d4f"),
        new("Denim", "linear-gradient(135deg,#3a5f8f,#24456e)"),
        new("Sequin / Metallic", "linear-gradient(135deg,#d6a92e,#fff3c4,#b9c1c9,#d6a92e)")
    };

    /// <summary>
    /// The eight group names here match the group keys of BrandTable, in the same order, but
    /// nothing in the code links the two. A group added to the table but not here yields brands
    /// whose group is missing from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> BrandGroups = new List<string>
    {
        "Common", "Malaysian", "Fashion", "Formal", "Sports", "Premium", "Bags & Shoes", "Kids & Baby"
    };

    /// <summary>
    /// This is the private source for Brands. Each row gives a group name first, then its brand
    /// names in the order they will appear in Brands. It is only read while Brands is initialised.
    /// </summary>
    private static readonly (string Group, string[] Names)[] BrandTable =
    {
        ("Common", new[] { "Unbranded", "Unknown", "Tailor Made", "Custom / Handmade", "Uniform (Company)", "School Uniform" }),
        ("Malaysian", new[] { "Padini", "Seed", "PDI", "Brands Outlet", "Bonia", "Carlo Rino", "Sembonia", "Vincci", "Christy Ng", "Jovian Mandagie", "Rizalman", "Rizman Ruzaini", "Hatta Dolmat", "Calaqisya", "Mimpikita", "Naelofar", "dUCk", "Tudung People", "Ariani", "Bokitta", "Jakel", "Kamdar", "Nelissa", "Lubna", "Fipper" }),
        ("Fashion", new[] { "Uniqlo", "H&M", "Zara", "Mango", "Cotton On", "Marks & Spencer", "G2000", "Giordano", "Bossini", "Esprit", "Massimo Dutti", "Pull & Bear", "Bershka", "Topman", "Forever 21", "Levi's", "Calvin Klein", "Tommy Hilfiger", "Polo Ralph Lauren", "Lacoste", "Guess", "Gap", "Muji", "Charles & Keith" }),
        ("Formal", new[] { "Hugo Boss", "Ermenegildo Zegna", "Brooks Brothers", "Raoul", "Ted Baker", "Armani", "Canali", "Kenzo", "Paul Smith", "Dunhill", "Van Heusen", "Arrow" }),
        ("Sports", new[] { "Nike", "Adidas", "Puma", "Under Armour", "New Balance", "Asics", "Skechers", "Reebok", "Fila", "Converse", "Vans", "Lululemon", "The North Face", "Columbia", "Mizuno", "Yonex", "Li-Ning", "Decathlon" }),
        ("Premium", new[] { "Louis Vuitton", "Gucci", "Prada", "Chanel", "Dior", "Hermès", "Burberry", "Coach", "Michael Kors", "Kate Spade", "Tory Burch", "Furla", "Longchamp", "Balenciaga", "Fendi", "Givenchy", "Saint Laurent", "Bottega Veneta", "Versace", "Valentino", "Celine", "Salvatore Ferragamo", "Bally", "Mulberry", "Goyard", "Loewe", "Moncler", "Max Mara" }),
        ("Bags & Shoes", new[] { "Pedro", "Aldo", "Clarks", "Hush Puppies", "Bata", "Crocs", "Dr. Martens", "Timberland", "Birkenstock", "Samsonite", "Tumi", "Rimowa", "American Tourister", "Herschel", "Anello", "Jansport", "Kipling", "Fjällräven" }),
        ("Kids & Baby", new[] { "Carter's", "Mothercare", "Anakku", "Poney", "Cotton On Kids", "Combi", "Aprica", "Joie", "Graco", "Chicco", "Britax", "Bugaboo" })
    };

    /// <summary>
    /// SelectMany walks the table row by row and each row's names in turn, so the result keeps
    /// table order; for example, the first option is (Unbranded, Common). Static fields initialise
    /// in textual order, so this declaration must stay below BrandTable. If it were moved above,
    /// BrandTable would still be null and type initialisation would throw.
    /// </summary>
    public static readonly IReadOnlyList<BrandOption> Brands =
        BrandTable.SelectMany(g => g.Names.Select(n => new BrandOption(n, g.Group))).ToList();
}
