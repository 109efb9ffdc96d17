/*
 * Builds two WPF surfaces of an in-app guide from static records: a home page of clickable chapter
 * tiles under a drawn banner, and a tab control with one scrolling page per guide entry. The Guide
 * array is the single source for tab headers, summaries, numbered steps, tips and question lists.
 * The two tile arrays only say which tab each tile opens, by repeating a Guide entry's Tab text.
 * BuildGuideTabs stores the control it creates in a static field, and every tile click goes
 * through SelectTab to that field, so tiles switch tabs only once BuildGuideTabs has run. Most
 * brushes, styles and corners are attached by resource key, so they follow theme resources rather
 * than fixed colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Cameras;
using CaltaRio.App;
using Localization;
using Support;

namespace App.Licensing;

/// <summary>
/// The guide page: a hero with chapter tiles above a tab set of step-by-step chapters,
/// all read from one set of records.
/// </summary>
internal static class GuideBuilder
{
    #region Model

    /// <summary>
    /// One numbered cell of a tab's summary strip: the title sits beside a badge, and the note is
    /// drawn dimmed under it only when its length is above zero.
    /// </summary>
    private sealed record SummaryItem(string Title, string Note);

    /// <summary>
    /// One numbered instruction. See, when it has characters, is shown as a dimmed second line
    /// after a fixed prefix, and the empty default hides it when the argument is omitted.
    /// </summary>
    private sealed record StepItem(string Action, string See = "");

    /// <summary>
    /// A titled run of steps whose numbering starts again at 1. Tip is shown as a boxed callout
    /// after the last step only when it has characters, and the empty default leaves it out.
    /// </summary>
    private sealed record ChapterPart(string Title, StepItem[] Steps, string Tip = "");

    /// <summary>
    /// One question with its answer. The answer goes through the quote-aware Prose, so curly-quoted
    /// phrases in it come out semibold, while the question is set as plain semibold text.
    /// </summary>
    private sealed record FaqItem(string Question, string Answer);

    /// <summary>
    /// Everything one guide tab shows, in display order. Tab is both the header text and the key
    /// that SelectTab and the tiles match against. Any of the three arrays may be empty, and its
    /// section is then skipped.
    /// </summary>
    private sealed record GuideTab(string Tab, string Heading, string Intro,
        SummaryItem[] Summary, ChapterPart[] Parts, FaqItem[] Problems);

    /// <summary>
    /// A home-page tile. Title is the visible text and Chapter must equal some Guide entry's Tab
    /// text, or clicking the tile does nothing. Glyph picks the icon drawn in the second tile grid.
    /// </summary>
    private sealed record ChapterEntry(string Glyph, string Title, string Chapter);

    #endregion

    #region Page

    /// <summary>
    /// Maximum width of quote-aware prose and of question rows. StepRow and Callout allow 892,
    /// which is this 860 plus the 22-wide badge and its 10 of right margin.
    /// </summary>
    private const double ReadingWidth = 860;

    /// <summary>
    /// The tab control from the latest BuildGuideTabs call. It is null until that call, and each
    /// later call replaces it, so SelectTab always targets the newest control.
    /// </summary>
    private static TabControl? tabs;

    /// <summary>Raised just before a chapter tile switches the guide tab.</summary>
    internal static Action? TabChanged;

    /// <summary>Activates a guide tab by its display text.</summary>
    internal static void SelectTab(string tabText)
    {
        // Header objects are compared with Equals against the text; BuildGuideTabs sets each
        // header to a Tab string, so this is ordinal string equality, and the first match wins if
        // texts repeat. With no control built yet, or no matching header, the method returns
        // before raising TabChanged.
        if (tabs?.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Header, tabText)) is not { } tab) return;
        // Raised before the selection moves, so handlers still see the previous tab selected. It
        // is raised even when the found tab is already the selected one.
        TabChanged?.Invoke();
        // Assigning SelectedItem makes the matched item the visible tab.
        tabs.SelectedItem = tab;
    }

    /// <summary>A chapter tile: a button that opens the chapter's guide tab when clicked.</summary>
    private static Button LayerCard(UIElement content, ChapterEntry chapter, string corner, Thickness margin)
    {
        // The shared button factory builds the button around the given content; this method passes
        // on the title, the corner resource key and the margin unchanged.
        var card = ButtonTemplates.CreateButton(content, chapter.Title, corner, margin);
        // Stretch lets each tile fill the full height of its UniformGrid cell, so tiles with less
        // content line up with the tallest one.
        card.VerticalAlignment = VerticalAlignment.Stretch;
        // The lambda captures this tile's entry, so each tile opens its own chapter. The lookup
        // runs at click time, which is why tiles can be created before the tab control exists.
        card.Click += (_, _) => SelectTab(chapter.Chapter);
        return card;
    }

    #endregion

    #region Guide content

    /// <summary>
    /// Built once during type initialization, so each StringTable call here is read once and the
    /// strings then stay fixed for the process. Array order is tab order in BuildGuideTabs and
    /// GuideTabs, and the first entry is the tab shown at start. Entries with empty Summary, Parts
    /// or Problems simply render without that section: the first entry has no questions, and the
    /// last two have only questions. Many Tab values are repeated as the Chapter of tiles below, so
    /// a tab's text and its tiles must change together.
    /// </summary>
    private static readonly GuideTab[] Guide =
    [
        new(StringTable.StringAt1957(), StringTable.StringAt1958(), StringTable.StringAt1959(),
            [
                new SummaryItem(StringTable.StringAt1960(), StringTable.StringAt1961()),
                new SummaryItem(StringTable.StringAt497(), StringTable.StringAt1962()),
                new SummaryItem(StringTable.StringAt1963(), StringTable.StringAt1964()),
                new SummaryItem(StringTable.StringAt1965(), StringTable.StringAt1966())
            ],
            [
                new ChapterPart(StringTable.StringAt1967(),
                [
                    new StepItem(StringTable.StringAt1968(), StringTable.StringAt1969()),
                    new StepItem(StringTable.StringAt1970(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt1971(), StringTable.StringAt1972()),
                    new StepItem(StringTable.StringAt1973(), StringTable.StringAt1974()),
                    new StepItem(StringTable.StringAt1975(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt1976(), StringTable.StringAt1977())
                ], StringTable.StringAt1978()),
                new ChapterPart(StringTable.StringAt1979(),
                [
                    new StepItem(StringTable.StringAt1980(), StringTable.StringAt1981()),
                    new StepItem(StringTable.StringAt1982(), StringTable.StringAt1983()),
                    new StepItem(StringTable.StringAt1984(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt1985(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt1986(),
                [
                    new StepItem(StringTable.StringAt1987(), StringTable.StringAt1988()),
                    new StepItem(StringTable.StringAt1989(), StringTable.StringAt2())
                ], StringTable.StringAt2())
            ],
            []),

        new(StringTable.StringAt497(), StringTable.StringAt1990(), StringTable.StringAt1991(),
            [
                new SummaryItem(StringTable.StringAt1992(), StringTable.StringAt1993()),
                new SummaryItem(StringTable.StringAt1994(), StringTable.StringAt1995()),
                new SummaryItem(StringTable.StringAt1996(), StringTable.StringAt1997()),
                new SummaryItem(StringTable.StringAt1998(), StringTable.StringAt1999()),
                new SummaryItem(StringTable.StringAt2000(), StringTable.StringAt2001())
            ],
            [
                new ChapterPart(StringTable.StringAt2002(),
                [
                    new StepItem(StringTable.StringAt2003(), StringTable.StringAt2004()),
                    new StepItem(StringTable.StringAt2005(), StringTable.StringAt2006()),
                    new StepItem(StringTable.StringAt2007(), StringTable.StringAt2008()),
                    new StepItem(StringTable.StringAt2009(), StringTable.StringAt2010()),
                    new StepItem(StringTable.StringAt2011(), StringTable.StringAt2())
                ], StringTable.StringAt2012()),
                new ChapterPart(StringTable.StringAt2013(),
                [
                    new StepItem(StringTable.StringAt2014(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2015(), StringTable.StringAt2016()),
                    new StepItem(StringTable.StringAt2017(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2018(), StringTable.StringAt2019())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2020(),
                [
                    new StepItem(StringTable.StringAt2021(), StringTable.StringAt2022()),
                    new StepItem(StringTable.StringAt2023(), StringTable.StringAt2024()),
                    new StepItem(StringTable.StringAt2025(), StringTable.StringAt2026())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2027(),
                [
                    new StepItem(StringTable.StringAt2028(), StringTable.StringAt2029()),
                    new StepItem(StringTable.StringAt2030(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2031(), StringTable.StringAt2032()),
                    new StepItem(StringTable.StringAt2033(), StringTable.StringAt2034()),
                    new StepItem(StringTable.StringAt2035(), StringTable.StringAt2036()),
                    new StepItem(StringTable.StringAt2037(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2038(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2039(), StringTable.StringAt2040()),
                    new StepItem(StringTable.StringAt2041(), StringTable.StringAt2())
                ], StringTable.StringAt2042()),
                new ChapterPart(StringTable.StringAt2043(),
                [
                    new StepItem(StringTable.StringAt2044(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2045(), StringTable.StringAt2046()),
                    new StepItem(StringTable.StringAt2047(), StringTable.StringAt2048())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2049(), StringTable.StringAt2050()),
                new FaqItem(StringTable.StringAt2051(), StringTable.StringAt2052()),
                new FaqItem(StringTable.StringAt2053(), StringTable.StringAt2054()),
                new FaqItem(StringTable.StringAt2055(), StringTable.StringAt2056()),
                new FaqItem(StringTable.StringAt2057(), StringTable.StringAt2058()),
                new FaqItem(StringTable.StringAt2059(), StringTable.StringAt2060()),
                new FaqItem(StringTable.StringAt2061(), StringTable.StringAt2062())
            ]),

        new(StringTable.StringAt1963(), StringTable.StringAt2063(), StringTable.StringAt2064(),
            [
                new SummaryItem(StringTable.StringAt2065(), StringTable.StringAt2066()),
                new SummaryItem(StringTable.StringAt2067(), StringTable.StringAt2068()),
                new SummaryItem(StringTable.StringAt2069(), StringTable.StringAt2070()),
                new SummaryItem(StringTable.StringAt2071(), StringTable.StringAt2072()),
                new SummaryItem(StringTable.StringAt2073(), StringTable.StringAt2074())
            ],
            [
                new ChapterPart(StringTable.StringAt2075(),
                [
                    new StepItem(StringTable.StringAt2076(), StringTable.StringAt2077()),
                    new StepItem(StringTable.StringAt2078(), StringTable.StringAt2079()),
                    new StepItem(StringTable.StringAt2080(), StringTable.StringAt2081()),
                    new StepItem(StringTable.StringAt2082(), StringTable.StringAt2083())
                ], StringTable.StringAt2084()),
                new ChapterPart(StringTable.StringAt2085(),
                [
                    new StepItem(StringTable.StringAt2086(), StringTable.StringAt2087()),
                    new StepItem(StringTable.StringAt2088(), StringTable.StringAt2089()),
                    new StepItem(StringTable.StringAt2090(), StringTable.StringAt2091()),
                    new StepItem(StringTable.StringAt2092(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2093(), StringTable.StringAt2())
                ], StringTable.StringAt2094()),
                new ChapterPart(StringTable.StringAt2095(),
                [
                    new StepItem(StringTable.StringAt2096(), StringTable.StringAt2097()),
                    new StepItem(StringTable.StringAt2098(), StringTable.StringAt2099()),
                    new StepItem(StringTable.StringAt2100(), StringTable.StringAt2101()),
                    new StepItem(StringTable.StringAt2102(), StringTable.StringAt2103()),
                    new StepItem(StringTable.StringAt2104(), StringTable.StringAt2105()),
                    new StepItem(StringTable.StringAt2106(), StringTable.StringAt2107()),
                    new StepItem(StringTable.StringAt2108(), StringTable.StringAt2109()),
                    new StepItem(StringTable.StringAt2110(), StringTable.StringAt2111()),
                    new StepItem(StringTable.StringAt2112(), StringTable.StringAt2())
                ], StringTable.StringAt2113()),
                new ChapterPart(StringTable.StringAt2114(),
                [
                    new StepItem(StringTable.StringAt2115(), StringTable.StringAt2116()),
                    new StepItem(StringTable.StringAt2117(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2118(),
                [
                    new StepItem(StringTable.StringAt2119(), StringTable.StringAt2120()),
                    new StepItem(StringTable.StringAt2121(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2122(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2123(),
                [
                    new StepItem(StringTable.StringAt2124(), StringTable.StringAt2125()),
                    new StepItem(StringTable.StringAt2126(), StringTable.StringAt2())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2127(), StringTable.StringAt2128()),
                new FaqItem(StringTable.StringAt2129(), StringTable.StringAt2130()),
                new FaqItem(StringTable.StringAt2131(), StringTable.StringAt2132()),
                new FaqItem(StringTable.StringAt2133(), StringTable.StringAt2134()),
                new FaqItem(StringTable.StringAt2135(), StringTable.StringAt2136()),
                new FaqItem(StringTable.StringAt2137(), StringTable.StringAt2138())
            ]),

        new(StringTable.StringAt2139(), StringTable.StringAt2140(), StringTable.StringAt2141(),
            [
                new SummaryItem(StringTable.StringAt2142(), StringTable.StringAt2143()),
                new SummaryItem(StringTable.StringAt2144(), StringTable.StringAt2145()),
                new SummaryItem(StringTable.StringAt2146(), StringTable.StringAt2147()),
                new SummaryItem(StringTable.StringAt2148(), StringTable.StringAt2149())
            ],
            [
                new ChapterPart(StringTable.StringAt2150(),
                [
                    new StepItem(StringTable.StringAt2151(), StringTable.StringAt2152()),
                    new StepItem(StringTable.StringAt2153(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2154(), StringTable.StringAt2155()),
                    new StepItem(StringTable.StringAt2156(), StringTable.StringAt2157())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2158(),
                [
                    new StepItem(StringTable.StringAt2159(), StringTable.StringAt2160()),
                    new StepItem(StringTable.StringAt2161(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2162(), StringTable.StringAt2163())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2164(),
                [
                    new StepItem(StringTable.StringAt2165(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2166(), StringTable.StringAt2167()),
                    new StepItem(StringTable.StringAt2168(), StringTable.StringAt2169())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2170(),
                [
                    new StepItem(StringTable.StringAt2171(), StringTable.StringAt2172())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2173(), StringTable.StringAt2174()),
                new FaqItem(StringTable.StringAt2175(), StringTable.StringAt2176())
            ]),

        new(StringTable.StringAt2177(), StringTable.StringAt2178(), StringTable.StringAt2179(),
            [
                new SummaryItem(StringTable.StringAt2180(), StringTable.StringAt2181()),
                new SummaryItem(StringTable.StringAt2182(), StringTable.StringAt2183()),
                new SummaryItem(StringTable.StringAt2184(), StringTable.StringAt2185()),
                new SummaryItem(StringTable.StringAt2186(), StringTable.StringAt2187())
            ],
            [
                new ChapterPart(StringTable.StringAt2188(),
                [
                    new StepItem(StringTable.StringAt2189(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2190(), StringTable.StringAt2191()),
                    new StepItem(StringTable.StringAt2192(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2193(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2194(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2195(),
                [
                    new StepItem(StringTable.StringAt2196(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2197(), StringTable.StringAt2198()),
                    new StepItem(StringTable.StringAt2199(), StringTable.StringAt2200()),
                    new StepItem(StringTable.StringAt2201(), StringTable.StringAt2202())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2203(), StringTable.StringAt2204()),
                new FaqItem(StringTable.StringAt2205(), StringTable.StringAt2206())
            ]),

        new(StringTable.StringAt1545(), StringTable.StringAt2207(), StringTable.StringAt2208(),
            [
                new SummaryItem(StringTable.StringAt2209(), StringTable.StringAt2210()),
                new SummaryItem(StringTable.StringAt2211(), StringTable.StringAt2212()),
                new SummaryItem(StringTable.StringAt2213(), StringTable.StringAt2214()),
                new SummaryItem(StringTable.StringAt2215(), StringTable.StringAt2216()),
                new SummaryItem(StringTable.StringAt2217(), StringTable.StringAt2218())
            ],
            [
                new ChapterPart(StringTable.StringAt2219(),
                [
                    new StepItem(StringTable.StringAt2220(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2221(), StringTable.StringAt2222()),
                    new StepItem(StringTable.StringAt2223(), StringTable.StringAt2224()),
                    new StepItem(StringTable.StringAt2225(), StringTable.StringAt2226()),
                    new StepItem(StringTable.StringAt2227(), StringTable.StringAt2228()),
                    new StepItem(StringTable.StringAt2229(), StringTable.StringAt2())
                ], StringTable.StringAt2230()),
                new ChapterPart(StringTable.StringAt2231(),
                [
                    new StepItem(StringTable.StringAt2232(), StringTable.StringAt2233()),
                    new StepItem(StringTable.StringAt2234(), StringTable.StringAt2235()),
                    new StepItem(StringTable.StringAt2236(), StringTable.StringAt2237()),
                    new StepItem(StringTable.StringAt2238(), StringTable.StringAt2())
                ], StringTable.StringAt2239()),
                new ChapterPart(StringTable.StringAt2240(),
                [
                    new StepItem(StringTable.StringAt2241(), StringTable.StringAt2242()),
                    new StepItem(StringTable.StringAt2243(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2244(), StringTable.StringAt2245())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2246(),
                [
                    new StepItem(StringTable.StringAt2247(), StringTable.StringAt2248()),
                    new StepItem(StringTable.StringAt2249(), StringTable.StringAt2250()),
                    new StepItem(StringTable.StringAt2251(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2252(),
                [
                    new StepItem(StringTable.StringAt2253(), StringTable.StringAt2254()),
                    new StepItem(StringTable.StringAt2255(), StringTable.StringAt2256()),
                    new StepItem(StringTable.StringAt2257(), StringTable.StringAt2258()),
                    new StepItem(StringTable.StringAt2259(), StringTable.StringAt2260())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2261(), StringTable.StringAt2262()),
                new FaqItem(StringTable.StringAt2263(), StringTable.StringAt2264()),
                new FaqItem(StringTable.StringAt2265(), StringTable.StringAt2266()),
                new FaqItem(StringTable.StringAt2267(), StringTable.StringAt2268()),
                new FaqItem(StringTable.StringAt2269(), StringTable.StringAt2270())
            ]),

        new(StringTable.StringAt2271(), StringTable.StringAt2272(), StringTable.StringAt2273(),
            [
                new SummaryItem(StringTable.StringAt2274(), StringTable.StringAt1966()),
                new SummaryItem(StringTable.StringAt2275(), StringTable.StringAt2276()),
                new SummaryItem(StringTable.StringAt2277(), StringTable.StringAt2278()),
                new SummaryItem(StringTable.StringAt2279(), StringTable.StringAt2280())
            ],
            [
                new ChapterPart(StringTable.StringAt2281(),
                [
                    new StepItem(StringTable.StringAt2282(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2283(), StringTable.StringAt2284()),
                    new StepItem(StringTable.StringAt2285(), StringTable.StringAt2286()),
                    new StepItem(StringTable.StringAt2287(), StringTable.StringAt2288()),
                    new StepItem(StringTable.StringAt2289(), StringTable.StringAt2290())
                ], StringTable.StringAt2291()),
                new ChapterPart(StringTable.StringAt2292(),
                [
                    new StepItem(StringTable.StringAt2293(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2294(), StringTable.StringAt2295()),
                    new StepItem(StringTable.StringAt2296(), StringTable.StringAt2297())
                ], StringTable.StringAt2298()),
                new ChapterPart(StringTable.StringAt2299(),
                [
                    new StepItem(StringTable.StringAt2300(), StringTable.StringAt2301()),
                    new StepItem(StringTable.StringAt2302(), StringTable.StringAt2303()),
                    new StepItem(StringTable.StringAt2304(), StringTable.StringAt2305()),
                    new StepItem(StringTable.StringAt2306(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2307(), StringTable.StringAt2())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2308(), StringTable.StringAt2309()),
                new FaqItem(StringTable.StringAt2310(), StringTable.StringAt2311()),
                new FaqItem(StringTable.StringAt2312(), StringTable.StringAt2313())
            ]),

        new(StringTable.StringAt2314(), StringTable.StringAt2315(), StringTable.StringAt2316(),
            [
                new SummaryItem(StringTable.StringAt1996(), StringTable.StringAt2317()),
                new SummaryItem(StringTable.StringAt2318(), StringTable.StringAt2319()),
                new SummaryItem(StringTable.StringAt2320(), StringTable.StringAt2321())
            ],
            [
                new ChapterPart(StringTable.StringAt2322(),
                [
                    new StepItem(StringTable.StringAt2323(), StringTable.StringAt2324()),
                    new StepItem(StringTable.StringAt2325(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2326(), StringTable.StringAt2327())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2328(),
                [
                    new StepItem(StringTable.StringAt2329(), StringTable.StringAt2330()),
                    new StepItem(StringTable.StringAt2331(), StringTable.StringAt2332()),
                    new StepItem(StringTable.StringAt2333(), StringTable.StringAt2334())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2335(),
                [
                    new StepItem(StringTable.StringAt2336(), StringTable.StringAt2337()),
                    new StepItem(StringTable.StringAt2338(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2339(), StringTable.StringAt2340()),
                    new StepItem(StringTable.StringAt2341(), StringTable.StringAt2342()),
                    new StepItem(StringTable.StringAt2343(), StringTable.StringAt2344()),
                    new StepItem(StringTable.StringAt2345(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2346(),
                [
                    new StepItem(StringTable.StringAt2347(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2348(), StringTable.StringAt2349())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2350(),
                [
                    new StepItem(StringTable.StringAt2351(), StringTable.StringAt2352()),
                    new StepItem(StringTable.StringAt2353(), StringTable.StringAt2354())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2355(),
                [
                    new StepItem(StringTable.StringAt2356(), StringTable.StringAt2357()),
                    new StepItem(StringTable.StringAt2358(), StringTable.StringAt2359()),
                    new StepItem(StringTable.StringAt2360(), StringTable.StringAt2361()),
                    new StepItem(StringTable.StringAt2362(), StringTable.StringAt2363())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2364(), StringTable.StringAt2365()),
                new FaqItem(StringTable.StringAt2366(), StringTable.StringAt2367())
            ]),

        new(StringTable.StringAt2368(), StringTable.StringAt2369(), StringTable.StringAt2370(),
            [
                new SummaryItem(StringTable.StringAt1992(), StringTable.StringAt1993()),
                new SummaryItem(StringTable.StringAt2371(), StringTable.StringAt2372()),
                new SummaryItem(StringTable.StringAt2373(), StringTable.StringAt2374()),
                new SummaryItem(StringTable.StringAt2375(), StringTable.StringAt2376()),
                new SummaryItem(StringTable.StringAt2377(), StringTable.StringAt2378()),
                new SummaryItem(StringTable.StringAt2379(), StringTable.StringAt2380())
            ],
            [
                new ChapterPart(StringTable.StringAt2381(),
                [
                    new StepItem(StringTable.StringAt2382(), StringTable.StringAt2383()),
                    new StepItem(StringTable.StringAt2384(), StringTable.StringAt2385()),
                    new StepItem(StringTable.StringAt2386(), StringTable.StringAt2387()),
                    new StepItem(StringTable.StringAt2388(), StringTable.StringAt2389()),
                    new StepItem(StringTable.StringAt2390(), StringTable.StringAt2())
                ], StringTable.StringAt2391()),
                new ChapterPart(StringTable.StringAt2392(),
                [
                    new StepItem(StringTable.StringAt2393(), StringTable.StringAt2394()),
                    new StepItem(StringTable.StringAt2395(), StringTable.StringAt2396())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt660(),
                [
                    new StepItem(StringTable.StringAt2397(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2398(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2399(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2400(), StringTable.StringAt2401())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2402(),
                [
                    new StepItem(StringTable.StringAt2403(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2404(), StringTable.StringAt2())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2405(), StringTable.StringAt2406()),
                new FaqItem(StringTable.StringAt2407(), StringTable.StringAt2408()),
                new FaqItem(StringTable.StringAt2409(), StringTable.StringAt2410()),
                new FaqItem(StringTable.StringAt2411(), StringTable.StringAt2412())
            ]),

        new(StringTable.StringAt2413(), StringTable.StringAt2414(), StringTable.StringAt2415(),
            [
                new SummaryItem(StringTable.StringAt2416(), StringTable.StringAt2417()),
                new SummaryItem(StringTable.StringAt2418(), StringTable.StringAt2419()),
                new SummaryItem(StringTable.StringAt2211(), StringTable.StringAt2420()),
                new SummaryItem(StringTable.StringAt2421(), StringTable.StringAt2422())
            ],
            [
                new ChapterPart(StringTable.StringAt2423(),
                [
                    new StepItem(StringTable.StringAt2424(), StringTable.StringAt2425()),
                    new StepItem(StringTable.StringAt2426(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2427(),
                [
                    new StepItem(StringTable.StringAt2428(), StringTable.StringAt2429()),
                    new StepItem(StringTable.StringAt2430(), StringTable.StringAt2431()),
                    new StepItem(StringTable.StringAt2432(), StringTable.StringAt2433())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2434(),
                [
                    new StepItem(StringTable.StringAt2435(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2436(), StringTable.StringAt2437()),
                    new StepItem(StringTable.StringAt2438(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt544(),
                [
                    new StepItem(StringTable.StringAt2439(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2440(), StringTable.StringAt2441())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2442(),
                [
                    new StepItem(StringTable.StringAt2443(), StringTable.StringAt2444()),
                    new StepItem(StringTable.StringAt2445(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2446(), StringTable.StringAt2447())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2448(),
                [
                    new StepItem(StringTable.StringAt2449(), StringTable.StringAt2450()),
                    new StepItem(StringTable.StringAt2451(), StringTable.StringAt2452()),
                    new StepItem(StringTable.StringAt2453(), StringTable.StringAt2454()),
                    new StepItem(StringTable.StringAt2455(), StringTable.StringAt2456())
                ], StringTable.StringAt2457())
            ],
            [
                new FaqItem(StringTable.StringAt2458(), StringTable.StringAt2459()),
                new FaqItem(StringTable.StringAt2460(), StringTable.StringAt2461())
            ]),

        new(StringTable.StringAt2462(), StringTable.StringAt2463(), StringTable.StringAt2464(),
            [
                new SummaryItem(StringTable.StringAt2465(), StringTable.StringAt59()),
                new SummaryItem(StringTable.StringAt2466(), StringTable.StringAt2467()),
                new SummaryItem(StringTable.StringAt2468(), StringTable.StringAt2469()),
                new SummaryItem(StringTable.StringAt2470(), StringTable.StringAt2471()),
                new SummaryItem(StringTable.StringAt2472(), StringTable.StringAt2())
            ],
            [
                new ChapterPart(StringTable.StringAt2473(),
                [
                    new StepItem(StringTable.StringAt2474(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2475(), StringTable.StringAt2476()),
                    new StepItem(StringTable.StringAt2477(), StringTable.StringAt2())
                ], StringTable.StringAt2478()),
                new ChapterPart(StringTable.StringAt2479(),
                [
                    new StepItem(StringTable.StringAt2480(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2481(), StringTable.StringAt2482())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt667(),
                [
                    new StepItem(StringTable.StringAt2483(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2484(), StringTable.StringAt2485()),
                    new StepItem(StringTable.StringAt2486(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2487(), StringTable.StringAt2488())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2489(), StringTable.StringAt2490()),
                new FaqItem(StringTable.StringAt2491(), StringTable.StringAt2492())
            ]),

        new(StringTable.StringAt2493(), StringTable.StringAt2494(), StringTable.StringAt2495(),
            [
                new SummaryItem(StringTable.StringAt2496(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2497(), StringTable.StringAt2498()),
                new SummaryItem(StringTable.StringAt2499(), StringTable.StringAt2500()),
                new SummaryItem(StringTable.StringAt2501(), StringTable.StringAt2502()),
                new SummaryItem(StringTable.StringAt2472(), StringTable.StringAt2())
            ],
            [
                new ChapterPart(StringTable.StringAt677(),
                [
                    new StepItem(StringTable.StringAt2503(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2504(), StringTable.StringAt2505()),
                    new StepItem(StringTable.StringAt2506(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2481(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2507(), StringTable.StringAt2508())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2509(),
                [
                    new StepItem(StringTable.StringAt2510(), StringTable.StringAt2511()),
                    new StepItem(StringTable.StringAt2512(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2513(), StringTable.StringAt2514())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2515(),
                [
                    new StepItem(StringTable.StringAt2516(), StringTable.StringAt2517()),
                    new StepItem(StringTable.StringAt2518(), StringTable.StringAt2519()),
                    new StepItem(StringTable.StringAt2520(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2521(), StringTable.StringAt2())
                ], StringTable.StringAt2522()),
                new ChapterPart(StringTable.StringAt2523(),
                [
                    new StepItem(StringTable.StringAt2524(), StringTable.StringAt2525()),
                    new StepItem(StringTable.StringAt2526(), StringTable.StringAt2527()),
                    new StepItem(StringTable.StringAt2528(), StringTable.StringAt2529()),
                    new StepItem(StringTable.StringAt2530(), StringTable.StringAt2531()),
                    new StepItem(StringTable.StringAt2532(), StringTable.StringAt2533()),
                    new StepItem(StringTable.StringAt2534(), StringTable.StringAt2535()),
                    new StepItem(StringTable.StringAt2536(), StringTable.StringAt2537()),
                    new StepItem(StringTable.StringAt2538(), StringTable.StringAt2539()),
                    new StepItem(StringTable.StringAt2540(), StringTable.StringAt2541()),
                    new StepItem(StringTable.StringAt2542(), StringTable.StringAt2543()),
                    new StepItem(StringTable.StringAt2544(), StringTable.StringAt2545()),
                    new StepItem(StringTable.StringAt2546(), StringTable.StringAt2547()),
                    new StepItem(StringTable.StringAt2548(), StringTable.StringAt2549()),
                    new StepItem(StringTable.StringAt2550(), StringTable.StringAt2551()),
                    new StepItem(StringTable.StringAt2552(), StringTable.StringAt2553()),
                    new StepItem(StringTable.StringAt2554(), StringTable.StringAt2555()),
                    new StepItem(StringTable.StringAt2556(), StringTable.StringAt2557()),
                    new StepItem(StringTable.StringAt2558(), StringTable.StringAt2559()),
                    new StepItem(StringTable.StringAt2560(), StringTable.StringAt2561()),
                    new StepItem(StringTable.StringAt2562(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2563(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2564(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2565(), StringTable.StringAt2566()),
                    new StepItem(StringTable.StringAt2567(), StringTable.StringAt2())
                ], StringTable.StringAt2568()),
                new ChapterPart(StringTable.StringAt2569(),
                [
                    new StepItem(StringTable.StringAt2570(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2571(), StringTable.StringAt2())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2572(), StringTable.StringAt2573()),
                new FaqItem(StringTable.StringAt2574(), StringTable.StringAt2575()),
                new FaqItem(StringTable.StringAt2576(), StringTable.StringAt2577()),
                new FaqItem(StringTable.StringAt2578(), StringTable.StringAt2579()),
                new FaqItem(StringTable.StringAt2580(), StringTable.StringAt2581())
            ]),

        new(StringTable.StringAt2582(), StringTable.StringAt2583(), StringTable.StringAt2584(),
            [
                new SummaryItem(StringTable.StringAt2585(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2586(), StringTable.StringAt2587()),
                new SummaryItem(StringTable.StringAt2588(), StringTable.StringAt2589()),
                new SummaryItem(StringTable.StringAt2590(), StringTable.StringAt2591())
            ],
            [
                new ChapterPart(StringTable.StringAt2592(),
                [
                    new StepItem(StringTable.StringAt2593(), StringTable.StringAt2594()),
                    new StepItem(StringTable.StringAt2595(), StringTable.StringAt2596()),
                    new StepItem(StringTable.StringAt2597(), StringTable.StringAt2598())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2591(),
                [
                    new StepItem(StringTable.StringAt2599(), StringTable.StringAt2600()),
                    new StepItem(StringTable.StringAt2601(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2602(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt3(),
                [
                    new StepItem(StringTable.StringAt2603(), StringTable.StringAt2604())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2605(), StringTable.StringAt2606()),
                new FaqItem(StringTable.StringAt2607(), StringTable.StringAt2608())
            ]),

        new(StringTable.StringAt2609(), StringTable.StringAt2610(), StringTable.StringAt2611(),
            [
                new SummaryItem(StringTable.StringAt2612(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2613(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2614(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2615(), StringTable.StringAt2616())
            ],
            [
                new ChapterPart(StringTable.StringAt2617(),
                [
                    new StepItem(StringTable.StringAt2618(), StringTable.StringAt2619()),
                    new StepItem(StringTable.StringAt2620(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2621(), StringTable.StringAt2622()),
                    new StepItem(StringTable.StringAt2623(), StringTable.StringAt2624()),
                    new StepItem(StringTable.StringAt2625(), StringTable.StringAt2626()),
                    new StepItem(StringTable.StringAt2627(), StringTable.StringAt2())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2628(), StringTable.StringAt2629()),
                new FaqItem(StringTable.StringAt2630(), StringTable.StringAt2631())
            ]),

        new(StringTable.StringAt2632(), StringTable.StringAt2633(), StringTable.StringAt2634(),
            [
                new SummaryItem(StringTable.StringAt2635(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2636(), StringTable.StringAt2637()),
                new SummaryItem(StringTable.StringAt2638(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2639(), StringTable.StringAt2())
            ],
            [
                new ChapterPart(StringTable.StringAt2640(),
                [
                    new StepItem(StringTable.StringAt2641(), StringTable.StringAt2642()),
                    new StepItem(StringTable.StringAt2643(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2644(),
                [
                    new StepItem(StringTable.StringAt2645(), StringTable.StringAt2646()),
                    new StepItem(StringTable.StringAt2647(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2648(),
                [
                    new StepItem(StringTable.StringAt2649(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2650(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2651(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2652(),
                [
                    new StepItem(StringTable.StringAt2653(), StringTable.StringAt2654())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2655(), StringTable.StringAt2656())
            ]),

        new(StringTable.StringAt805(), StringTable.StringAt2657(), StringTable.StringAt2658(),
            [
                new SummaryItem(StringTable.StringAt2659(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2660(), StringTable.StringAt2661()),
                new SummaryItem(StringTable.StringAt2662(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2663(), StringTable.StringAt2664())
            ],
            [
                new ChapterPart(StringTable.StringAt2665(),
                [
                    new StepItem(StringTable.StringAt2666(), StringTable.StringAt2667()),
                    new StepItem(StringTable.StringAt2668(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2669(), StringTable.StringAt2670())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt841(),
                [
                    new StepItem(StringTable.StringAt2671(), StringTable.StringAt2672()),
                    new StepItem(StringTable.StringAt2673(), StringTable.StringAt2674())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt846(),
                [
                    new StepItem(StringTable.StringAt2675(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2676(), StringTable.StringAt2677())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2678(), StringTable.StringAt2679()),
                new FaqItem(StringTable.StringAt2680(), StringTable.StringAt2681())
            ]),

        new(StringTable.StringAt273(), StringTable.StringAt2682(), StringTable.StringAt2683(),
            [
                new SummaryItem(StringTable.StringAt2684(), StringTable.StringAt1993()),
                new SummaryItem(StringTable.StringAt2685(), StringTable.StringAt2686()),
                new SummaryItem(StringTable.StringAt2687(), StringTable.StringAt2688()),
                new SummaryItem(StringTable.StringAt2689(), StringTable.StringAt2()),
                new SummaryItem(StringTable.StringAt2690(), StringTable.StringAt2691())
            ],
            [
                new ChapterPart(StringTable.StringAt2692(),
                [
                    new StepItem(StringTable.StringAt2693(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2694(), StringTable.StringAt2695()),
                    new StepItem(StringTable.StringAt2696(), StringTable.StringAt2697()),
                    new StepItem(StringTable.StringAt2698(), StringTable.StringAt2699()),
                    new StepItem(StringTable.StringAt2700(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2701(), StringTable.StringAt2702()),
                    new StepItem(StringTable.StringAt2703(), StringTable.StringAt2704())
                ], StringTable.StringAt2705()),
                new ChapterPart(StringTable.StringAt2706(),
                [
                    new StepItem(StringTable.StringAt2707(), StringTable.StringAt2708()),
                    new StepItem(StringTable.StringAt2709(), StringTable.StringAt2710())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2711(), StringTable.StringAt2712()),
                new FaqItem(StringTable.StringAt2713(), StringTable.StringAt2714()),
                new FaqItem(StringTable.StringAt2715(), StringTable.StringAt2716())
            ]),

        new(StringTable.StringAt2717(), StringTable.StringAt2718(), StringTable.StringAt2719(),
            [
                new SummaryItem(StringTable.StringAt2720(), StringTable.StringAt1993()),
                new SummaryItem(StringTable.StringAt2721(), StringTable.StringAt2722()),
                new SummaryItem(StringTable.StringAt2723(), StringTable.StringAt2724()),
                new SummaryItem(StringTable.StringAt2725(), StringTable.StringAt2726())
            ],
            [
                new ChapterPart(StringTable.StringAt2727(),
                [
                    new StepItem(StringTable.StringAt2728(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2729(), StringTable.StringAt2730()),
                    new StepItem(StringTable.StringAt2731(), StringTable.StringAt2732())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2733(),
                [
                    new StepItem(StringTable.StringAt2734(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2735(), StringTable.StringAt2736()),
                    new StepItem(StringTable.StringAt2737(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2738(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2739(),
                [
                    new StepItem(StringTable.StringAt2740(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2741(), StringTable.StringAt2742()),
                    new StepItem(StringTable.StringAt2743(), StringTable.StringAt2744())
                ], StringTable.StringAt2())
            ],
            [
                new FaqItem(StringTable.StringAt2745(), StringTable.StringAt2746()),
                new FaqItem(StringTable.StringAt2747(), StringTable.StringAt2748())
            ]),

        new(StringTable.StringAt2749(), StringTable.StringAt2750(), StringTable.StringAt2751(),
            [
                new SummaryItem(StringTable.StringAt2752(), StringTable.StringAt1993()),
                new SummaryItem(StringTable.StringAt2753(), StringTable.StringAt2754()),
                new SummaryItem(StringTable.StringAt2472(), StringTable.StringAt2755())
            ],
            [
                new ChapterPart(StringTable.StringAt2756(),
                [
                    new StepItem(StringTable.StringAt2757(), StringTable.StringAt2758()),
                    new StepItem(StringTable.StringAt2759(), StringTable.StringAt2760()),
                    new StepItem(StringTable.StringAt2761(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2762(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2763(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2481(), StringTable.StringAt2())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2764(),
                [
                    new StepItem(StringTable.StringAt2765(), StringTable.StringAt2766()),
                    new StepItem(StringTable.StringAt2767(), StringTable.StringAt2768())
                ], StringTable.StringAt2769()),
                new ChapterPart(StringTable.StringAt2770(),
                [
                    new StepItem(StringTable.StringAt2771(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2772(), StringTable.StringAt2773()),
                    new StepItem(StringTable.StringAt2774(), StringTable.StringAt2775()),
                    new StepItem(StringTable.StringAt2776(), StringTable.StringAt2777())
                ], StringTable.StringAt2778())
            ],
            [
                new FaqItem(StringTable.StringAt2779(), StringTable.StringAt2780()),
                new FaqItem(StringTable.StringAt2781(), StringTable.StringAt2782())
            ]),

        new(StringTable.StringAt2783(), StringTable.StringAt2784(), StringTable.StringAt2785(),
            [
                new SummaryItem(StringTable.StringAt2786(), StringTable.StringAt1993()),
                new SummaryItem(StringTable.StringAt2787(), StringTable.StringAt2788()),
                new SummaryItem(StringTable.StringAt2789(), StringTable.StringAt2790()),
                new SummaryItem(StringTable.StringAt2791(), StringTable.StringAt2792())
            ],
            [
                new ChapterPart(StringTable.StringAt2793(),
                [
                    new StepItem(StringTable.StringAt2794(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2795(), StringTable.StringAt2796())
                ], StringTable.StringAt2()),
                new ChapterPart(StringTable.StringAt2797(),
                [
                    new StepItem(StringTable.StringAt2794(), StringTable.StringAt2798()),
                    new StepItem(StringTable.StringAt2799(), StringTable.StringAt2()),
                    new StepItem(StringTable.StringAt2800(), StringTable.StringAt2801()),
                    new StepItem(StringTable.StringAt2802(), StringTable.StringAt2803())
                ], StringTable.StringAt2804()),
                new ChapterPart(StringTable.StringAt2805(),
                [
                    new StepItem(StringTable.StringAt2806(), StringTable.StringAt2807()),
                    new StepItem(StringTable.StringAt2808(), StringTable.StringAt2809()),
                    new StepItem(StringTable.StringAt2810(), StringTable.StringAt2811()),
                    new StepItem(StringTable.StringAt2812(), StringTable.StringAt2813())
                ], StringTable.StringAt2814())
            ],
            [
                new FaqItem(StringTable.StringAt2815(), StringTable.StringAt2816()),
                new FaqItem(StringTable.StringAt2817(), StringTable.StringAt2818()),
                new FaqItem(StringTable.StringAt2819(), StringTable.StringAt2820()),
                new FaqItem(StringTable.StringAt2821(), StringTable.StringAt2822()),
                new FaqItem(StringTable.StringAt2823(), StringTable.StringAt2824()),
                new FaqItem(StringTable.StringAt2825(), StringTable.StringAt2826())
            ]),

        new(StringTable.StringAt2827(), StringTable.StringAt2828(), StringTable.StringAt2829(),
            [],
            [],
            [
                new FaqItem(StringTable.StringAt2830(), StringTable.StringAt2831()),
                new FaqItem(StringTable.StringAt2832(), StringTable.StringAt2833()),
                new FaqItem(StringTable.StringAt2834(), StringTable.StringAt2835()),
                new FaqItem(StringTable.StringAt2836(), StringTable.StringAt2837()),
                new FaqItem(StringTable.StringAt2838(), StringTable.StringAt2839()),
                new FaqItem(StringTable.StringAt2840(), StringTable.StringAt2841()),
                new FaqItem(StringTable.StringAt2842(), StringTable.StringAt2843()),
                new FaqItem(StringTable.StringAt2844(), StringTable.StringAt2845()),
                new FaqItem(StringTable.StringAt2846(), StringTable.StringAt2847()),
                new FaqItem(StringTable.StringAt2848(), StringTable.StringAt2849()),
                new FaqItem(StringTable.StringAt2850(), StringTable.StringAt2851()),
                new FaqItem(StringTable.StringAt2852(), StringTable.StringAt2853()),
                new FaqItem(StringTable.StringAt2854(), StringTable.StringAt2855()),
                new FaqItem(StringTable.StringAt2856(), StringTable.StringAt2857()),
                new FaqItem(StringTable.StringAt2858(), StringTable.StringAt2859()),
                new FaqItem(StringTable.StringAt2860(), StringTable.StringAt2861())
            ]),

        new(StringTable.StringAt1951(), StringTable.StringAt2862(), StringTable.StringAt2863(),
            [],
            [],
            [
                new FaqItem(StringTable.StringAt2864(), StringTable.StringAt2865()),
                new FaqItem(StringTable.StringAt2866(), StringTable.StringAt2867()),
                new FaqItem(StringTable.StringAt2868(), StringTable.StringAt2869()),
                new FaqItem(StringTable.StringAt501(), StringTable.StringAt2870()),
                new FaqItem(StringTable.StringAt502(), StringTable.StringAt2871()),
                new FaqItem(StringTable.StringAt2872(), StringTable.StringAt2873()),
                new FaqItem(StringTable.StringAt1895(), StringTable.StringAt2874()),
                new FaqItem(StringTable.StringAt2875(), StringTable.StringAt2876()),
                new FaqItem(StringTable.StringAt2877(), StringTable.StringAt2878()),
                new FaqItem(StringTable.StringAt2879(), StringTable.StringAt2880()),
                new FaqItem(StringTable.StringAt2177(), StringTable.StringAt2881()),
                new FaqItem(StringTable.StringAt666(), StringTable.StringAt2882()),
                new FaqItem(StringTable.StringAt3(), StringTable.StringAt2883()),
                new FaqItem(StringTable.StringAt605(), StringTable.StringAt2884()),
                new FaqItem(StringTable.StringAt663(), StringTable.StringAt2885()),
                new FaqItem(StringTable.StringAt289(), StringTable.StringAt2886()),
                new FaqItem(StringTable.StringAt2887(), StringTable.StringAt2888()),
                new FaqItem(StringTable.StringAt2889(), StringTable.StringAt2890()),
                new FaqItem(StringTable.StringAt273(), StringTable.StringAt2891())
            ])
    ];

    #endregion

    #region Hero data

    // The chapter tiles of the first row: glyph, title, the guide tab they open.
    private static readonly ChapterEntry[] PageSystems =
    [
        new(StringTable.StringAt2892(), StringTable.StringAt2893(), StringTable.StringAt497()),
        new(StringTable.StringAt2894(), StringTable.StringAt2895(), StringTable.StringAt497()),
        new(StringTable.StringAt2896(), StringTable.StringAt2897(), StringTable.StringAt2609()),
        new(StringTable.StringAt548(), StringTable.StringAt2898(), StringTable.StringAt2314()),
        new(StringTable.StringAt2899(), StringTable.StringAt2900(), StringTable.StringAt1957()),
        new(StringTable.StringAt2892(), StringTable.StringAt2901(), StringTable.StringAt2413()),
        new(StringTable.StringAt2902(), StringTable.StringAt2903(), StringTable.StringAt273()),
        new(StringTable.StringAt2904(), StringTable.StringAt2905(), StringTable.StringAt1957())
    ];

    // The chapter tiles of the second row.
    private static readonly ChapterEntry[] OperationOrder =
    [
        new(StringTable.StringAt2906(), StringTable.StringAt1963(), StringTable.StringAt1963()),
        new(StringTable.StringAt2907(), StringTable.StringAt2908(), StringTable.StringAt1545()),
        new(StringTable.StringAt2909(), StringTable.StringAt497(), StringTable.StringAt497()),
        new(StringTable.StringAt2910(), StringTable.StringAt2368(), StringTable.StringAt2368()),
        new(StringTable.StringAt548(), StringTable.StringAt2911(), StringTable.StringAt2177()),
        new(StringTable.StringAt2896(), StringTable.StringAt2912(), StringTable.StringAt2609()),
        new(StringTable.StringAt2892(), StringTable.StringAt793(), StringTable.StringAt2632()),
        new(StringTable.StringAt2913(), StringTable.StringAt2914(), StringTable.StringAt1963()),
        new(StringTable.StringAt2915(), StringTable.StringAt2916(), StringTable.StringAt805())
    ];

    #endregion

    #region Hero build

    /// <summary>
    /// Assembles the home page top to bottom: the banner, then the PageSystems tiles, then the
    /// OperationOrder tiles. It does not build the guide tabs itself. Tiles reach those tabs only
    /// through SelectTab, so BuildGuideTabs must also be called for the tiles to do anything.
    /// </summary>
    public static UIElement BuildHomePage()
    {
        // Capped at 1560 wide and pinned left, so on wide windows the tile grids stop growing
        // instead of stretching across the whole width.
        var hero = new StackPanel { MaxWidth = 1560, HorizontalAlignment = HorizontalAlignment.Left };
        hero.Children.Add(HeroBanner());

        // Four equal columns, so the eight PageSystems entries fill two rows of four. The 24 above
        // separates the grid from the banner.
        var gap = new UniformGrid { Columns = 4, Margin = new Thickness(0, 24, 0, 8) };
        // Each entry becomes a tile whose content is its title in a framed strip. Every tile gets
        // a 16 gap on its right and below, including tiles in the last column and the last row.
        foreach (var system in PageSystems)
            gap.Children.Add(LayerCard(Strip(system.Title), system,
                StringTable.StringAt1941(), new Thickness(0, 0, 16, 16)));
        // The first grid is added before the second, so the order of these Add calls is the order
        // on screen.
        hero.Children.Add(gap);

        // Three equal columns, so the nine OperationOrder entries fill three rows of three. It has
        // no margin of its own, because the first grid's tiles already end with a 16 bottom
        // margin.
        var order = new UniformGrid { Columns = 3 };
        // Unlike the first grid, these tiles show a glyph and a one-line title instead of a large
        // centred strip.
        foreach (var level in OperationOrder)
        {
            // A 14-sized glyph chosen by the entry's Glyph key, with 14 of space before the title,
            // centred vertically against the 16-point title.
            var glyph = new GlyphIcon { Key = level.Glyph, Size = 14,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            // Bound as a dynamic resource, so the glyph recolours with the theme. It uses the same
            // foreground key as the strip titles in the first grid.
            glyph.SetResourceReference(GlyphIcon.ForegroundProperty, StringTable.StringAt1537());
            // Glyph and title side by side, inside 18 of horizontal and 12 of vertical padding.
            // The title has no wrapping set, so it stays on one line.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(18, 12, 18, 12),
                Children =
                {
                    glyph,
                    new TextBlock
                    {
                        Text = level.Title, FontSize = 16, FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            // The frame gets minimum height 0, so these tiles are only as tall as their header,
            // unlike the 120-minimum strips above. The same corner key goes to both the frame and
            // the button.
            order.Children.Add(LayerCard(Frame(header, StringTable.StringAt1942(), 0), level,
                StringTable.StringAt1942(), new Thickness(0, 0, 16, 10)));
        }
        // Added last, so the second grid sits below the first.
        hero.Children.Add(order);
        // Returns the stack; placing it on screen is left to the caller.
        return hero;
    }

    /// <summary>A tile title centred in a framed strip.</summary>
    private static UIElement Strip(string title)
    {
        // Large bold title that wraps and centres. The 30 line height keeps wrapped lines evenly
        // spaced, and the 20/14 margin keeps the text off the frame edge.
        var text = new TextBlock
        {
            Text = title, FontSize = 24, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, LineHeight = 30,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 14, 20, 14)
        };
        // A dynamic resource reference, so the title colour follows the theme.
        text.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt1537());
        // Framed with minimum height 120, so a short title still gives a tile at least that tall.
        // It uses the corner key of the first grid, the same key LayerCard receives for these
        // tiles.
        return Frame(text, StringTable.StringAt1941(), 120);
    }

    /// <summary>
    /// Wraps child in a one-pixel border whose corner radius and brush come from resource keys;
    /// minHeight 0 leaves the height to the content. The border returned by SetCornerResource
    /// replaces the local one, and that returned instance receives the brush and is handed back.
    /// </summary>
    private static Border Frame(UIElement child, string corner, double minHeight)
    {
        var frame = new Border { BorderThickness = new Thickness(1), Child = child, MinHeight = minHeight };
        frame = CornerRadiusThemes.SetCornerResource(frame, corner);
        frame.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());
        return frame;
    }

    /// <summary>
    /// The banner: brand mark, company line, title and subtitle on the left, the mesh
    /// diagram on a fixed 560-wide column on the right.
    /// </summary>
    private static UIElement HeroBanner()
    {
        // The banner is a fixed 196 high, matching the 196-high canvas on its right, and clips to
        // its bounds. Its corner comes from its own key, separate from the tile keys.
        var banner = CornerRadiusThemes.SetCornerResource(new Border
            { BorderThickness = new Thickness(1), Height = 196, ClipToBounds = true }, StringTable.StringAt1943());
        // The background and border use the same resource keys as Card, so the banner matches the
        // guide's cards under any theme.
        banner.SetResourceReference(Border.BackgroundProperty, StringTable.StringAt586());
        // Border brush by key, as on Frame and Card.
        banner.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());

        // A two-column grid: text on the left, diagram on the right.
        var layout = new Grid();
        // No width given, so this column takes whatever width the fixed column leaves.
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        // Fixed at 560, exactly the width HeroGraphic draws into.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(560) });

        // The brand symbol at 46 high, centred vertically beside the wordmark stack.
        var symbol = new BrandMark { Part = BrandMark.Parts.Symbol, Height = 46, VerticalAlignment = VerticalAlignment.Center };
        // Small company line under the wordmark. Ellipsis trimming keeps a long name on one line
        // within the available width.
        var company = new TextBlock { FontSize = 10, Margin = new Thickness(1, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // Same foreground key as the tile titles.
        company.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt1537());
        // When the application's main window is a MainWindow, the line is bound to a property of
        // that window's titleText element, so it updates whenever that value changes. Otherwise,
        // including when Application.Current is null, it receives a one-time copy of the license
        // gate's company name, uppercased with invariant rules.
        if (Application.Current?.MainWindow is MainWindow main)
            company.SetBinding(TextBlock.TextProperty, new Binding(StringTable.StringAt443()) { Source = main.titleText });
        else
            company.Text = LicenseGate.HeaderCompanyName.ToUpperInvariant();

        // Wordmark above the company line, placed 10 to the right of the symbol.
        var brandText = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new BrandMark { Part = BrandMark.Parts.Wordmark, Height = 24,
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) },
                company
            }
        };
        // Symbol and text in one row, with 14 below before the title.
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14),
            Children = { symbol, brandText }
        };
        // Fixed title, 34 bold. It wraps with a 40 line height, and the banner's fixed 196 height
        // limits how many lines fit.
        var title = new TextBlock { Text = StringTable.StringAt1944(), FontSize = 34, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, LineHeight = 40 };
        // Subtitle 12 below the title.
        var subtitle = new TextBlock { Text = StringTable.StringAt1945(), FontSize = 15, Margin = new Thickness(0, 12, 0, 0) };
        // Dimmed with the same foreground key used for dim text throughout the guide.
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        // The text stack is centred vertically in the left column, 36 from the banner's left edge
        // and 12 before the graphic.
        layout.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(36, 0, 12, 0),
            Children = { brand, title, subtitle }
        });

        // Built in full before it is placed.
        var graphic = HeroGraphic();
        // Column 1 is the fixed 560 column; the text stack stays in column 0 by default.
        Grid.SetColumn(graphic, 1);
        layout.Children.Add(graphic);
        // The grid becomes the banner's only child.
        banner.Child = layout;
        // The banner is returned as a plain UIElement.
        return banner;
    }

    /// <summary>
    /// The mesh diagram on a 560×196 field: a dot grid, lines from the centre to each
    /// node, the coverage rings, the node markers with their labels, and the centre disc.
    /// </summary>
    private static Canvas HeroGraphic()
    {
        // The field is 560×196, matching the banner's right column and its height, and
        // ClipToBounds cuts off anything drawn past those edges. The dot grid that follows steps
        // by 28 from 14: x runs 14, 42, … 546 (20 columns) and y runs 14, 42, … 182 (7 rows), 140
        // dots in all. Each 3×3 dot is shifted 1.5 up and left so it is centred on its point. Dots
        // are drawn first and so lie under everything else.
        var backdrop = new Canvas { Width = 560, Height = 196, ClipToBounds = true };

        // Backdrop: the dot grid.
        for (double x = 14; x < 560; x += 28)
            for (double y = 14; y < 196; y += 28)
                Put(Brush(new Ellipse { Width = 3, Height = 3 }, StringTable.StringAt330(), null), x - 1.5, y - 1.5);

        // The centre every line and ring is drawn around, at mid height (98 of 196). Each of the
        // six node points below sits on a dot of the grid; for example (126, 42) is (14 + 4×28, 14
        // + 1×28). Only the second node is marked as activated.
        var plant = new Point(296, 98);

        (Point at, string Sublabel, bool Activated)[] nodes =
        [
            (new Point(126, 42), StringTable.StringAt1946(), false),
            (new Point(98, 154), StringTable.StringAt1947(), true),
            (new Point(462, 42), StringTable.StringAt1948(), false),
            (new Point(490, 154), StringTable.StringAt3(), false),
            (new Point(210, 182), StringTable.StringAt2(), false),
            (new Point(378, 14), StringTable.StringAt605(), false)
        ];

        // Backdrop: straight lines from the centre into each node.
        foreach (var node in nodes)
        {
            // Lines go in before the rings and markers, and WPF draws later children on top, so
            // markers cover the line ends. The activated node's line is 1.6 thick, the others 1.
            var line = new Line { X1 = plant.X, Y1 = plant.Y, X2 = node.at.X, Y2 = node.at.Y,
                StrokeThickness = node.Activated ? 1.6 : 1 };
            // Stroke only, with no fill. The activated line takes the same key as the rings and
            // centre disc, the others the dim key.
            var stroked = Brush(line, null, node.Activated ? StringTable.StringAt1513() : StringTable.StringAt17());
            // Opacity 0.9 for the activated line and 0.45 for the rest, so the single highlighted
            // connection stands out.
            stroked.Opacity = node.Activated ? 0.9 : 0.45;
            // Added directly rather than through Put, because a Line carries its own coordinates
            // and needs no Left/Top.
            backdrop.Children.Add(stroked);
        }

        // The concentric coverage rings around the centre.
        foreach (var ring in new[] { (Radius: 34.0, Opacity: 0.55), (Radius: 56.0, Opacity: 0.30),
                                     (Radius: 80.0, Opacity: 0.14) })
        {
            // Width and height are twice the radius; for the outer ring, radius 80 gives a 160×160
            // ellipse.
            var shape = new Ellipse { Width = ring.Radius * 2, Height = ring.Radius * 2, StrokeThickness = 1.4 };
            // Stroke only, so the lines under each ring show through its interior.
            UIElement placed = Brush(shape, null, StringTable.StringAt1513());
            // Opacity falls outward, 0.55, then 0.30, then 0.14.
            placed.Opacity = ring.Opacity;
            // Offsetting by the radius centres the ring on the centre point. For radius 80 the
            // top-left is (216, 18), and the ring reaches down to y 178, inside the 196 field.
            Put(placed, plant.X - ring.Radius, plant.Y - ring.Radius);
        }

        // The node markers: a stroked ring with a dot inside and the label beside it.
        foreach (var node in nodes)
        {
            // One key per node feeds both the ring stroke and the inner dot fill, so a node's two
            // parts always share a colour.
            var tone = node.Activated ? StringTable.StringAt1513() : StringTable.StringAt17();
            // An outer ring 24 across, 1.6 wide.
            var marker = new Ellipse { Width = 24, Height = 24, StrokeThickness = 1.6 };
            // Filled with the banner's background key, which hides the end of the line beneath it.
            // Offsetting by 12 centres it on the node point.
            Put(Brush(marker, StringTable.StringAt586(), tone), node.at.X - 12, node.at.Y - 12);
            // An 8 dot, offset by 4 to centre it, filled with the same tone and given no stroke.
            Put(Brush(new Ellipse { Width = 8, Height = 8 }, tone, null), node.at.X - 4, node.at.Y - 4);
            // A node with a zero-length sublabel gets no label; its marker is still drawn.
            if (node.Sublabel.Length != 0)
            {
                // Small bold label text.
                var label = new TextBlock { Text = node.Sublabel, FontSize = 10, FontWeight = FontWeights.Bold };
                // The stronger foreground key is used only for the activated node's label, the dim
                // key for the rest.
                label.SetResourceReference(TextBlock.ForegroundProperty,
                    node.Activated ? StringTable.StringAt1537() : StringTable.StringAt17());
                // Placed 16 right of the node centre, just clear of the marker's 12 radius, and 7
                // up so it sits level with the marker.
                Put(label, node.at.X + 16, node.at.Y - 7);
            }
        }

        // The centre the whole mesh radiates from: a filled disc with the mesh glyph.
        Put(Brush(new Ellipse { Width = 46, Height = 46 }, StringTable.StringAt1513(), null),
            plant.X - 23, plant.Y - 23);
        // The centre disc drawn just before this is 46 wide at (273, 75), centred on (296, 98).
        // The icon is given the same 46×46 box at the same top-left, so it lands on the disc, and
        // being added later it draws above it.
        var icon = new GlyphIcon { Key = StringTable.StringAt548(), Size = 24, Width = 46, Height = 46 };
        // Uses the key Badge also uses for numbers drawn on the same disc fill.
        icon.SetResourceReference(GlyphIcon.ForegroundProperty, StringTable.StringAt1949());
        // Placed last, so nothing else on the canvas covers the icon.
        Put(icon, plant.X - 23, plant.Y - 23);

        // Returned after all drawing. Put below is a local function, so it can be declared after
        // the return statement.
        return backdrop;

        // A positioned element on the bounded hero field.
        void Put(UIElement element, double x, double y)
        {
            // Sets the attached Left and Top, then adds the element.
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            // Add order is draw order, so each call lands above everything placed before it.
            backdrop.Children.Add(element);
        }
    }

    /// <summary>A shape paints itself from theme resources: fill and stroke by resource key.</summary>
    internal static TShape Brush<TShape>(TShape shape, string? fill, string? stroke) where TShape : Shape
    {
        // A null key leaves the property untouched, so Fill stays at its default of no brush and
        // that part is not painted. A non-null key becomes a dynamic resource reference that
        // follows theme changes.
        if (fill != null) shape.SetResourceReference(Shape.FillProperty, fill);
        // Same rule for Stroke: lines and rings pass a null fill, dots and the centre disc pass a
        // null stroke.
        if (stroke != null) shape.SetResourceReference(Shape.StrokeProperty, stroke);
        // Returns the same instance, typed as the input, so callers keep a Line or Ellipse without
        // a cast.
        return shape;
    }

    #endregion

    #region The guide

    /// <summary>
    /// Builds one tab per Guide entry, in array order, and publishes the control through the static
    /// field for SelectTab. Each call creates a new control with fresh content, so feature-flag
    /// filtering reflects the flag at the moment of the call.
    /// </summary>
    public static UIElement BuildGuideTabs()
    {
        // 14 of margin above the tab strip.
        var tabControl = new TabControl { Margin = new Thickness(0, 14, 0, 0) };
        // Style by dynamic resource key, so the tab look follows theme resources.
        tabControl.SetResourceReference(FrameworkElement.StyleProperty, StringTable.StringAt1950());
        // The header is the Tab string itself, which is what SelectTab compares against. Each page
        // scrolls vertically when needed. Horizontal scrolling is disabled so content is measured
        // against the visible width, which lets the wrapping text blocks and the summary WrapPanel
        // break lines instead of growing sideways.
        foreach (var chapter in Guide)
            tabControl.Items.Add(new TabItem { Header = chapter.Tab, Content = new ScrollViewer
                { Content = GuideContent(chapter), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } });
        // The first Guide entry is the tab selected at start.
        tabControl.SelectedIndex = 0;
        // Stored only after every item exists, so SelectTab never searches a half-filled control.
        tabs = tabControl;
        // The same instance is both stored and returned to the caller for display.
        return tabControl;
    }

    /// <summary>
    /// Tab texts in Guide order, the same strings SelectTab accepts. A new array is built on every
    /// read.
    /// </summary>
    internal static IReadOnlyList<string> GuideTabs =>
        Guide.Select(g => g.Tab).ToArray();

    /// <summary>
    /// Lays out one tab's page as a vertical stack: heading, intro, summary strip, then each
    /// visible part as subtitle, numbered steps and optional tip, then the question section. Empty
    /// arrays drop their section.
    /// </summary>
    private static UIElement GuideContent(GuideTab tab)
    {
        // 14 of margin on the left, right and bottom; no top margin, since the tab control
        // supplies spacing above.
        var stack = new StackPanel { Margin = new Thickness(14, 0, 14, 14) };
        // Semibold 20 heading that wraps, with 8 before the intro.
        stack.Children.Add(new TextBlock { Text = tab.Heading, FontSize = 20,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) });
        // The intro goes through the quote-aware Prose, so curly-quoted terms are set semibold,
        // and it is capped at the reading width with 14 below.
        stack.Children.Add(Prose(tab.Intro, new Thickness(0, 0, 0, 14)));
        // No strip for an empty summary, as on the last two entries.
        if (tab.Summary.Length != 0) stack.Children.Add(StripGrid(tab.Summary));
        // With the feature flag off, parts whose title starts with the StringAt1188 text are
        // dropped, compared ordinally (exact characters, case-sensitive). With the flag on, every
        // part shows. The check runs once while building, not live.
        foreach (var part in tab.Parts.Where(p =>
                     FeatureFlags.IsEnabled || !p.Title.StartsWith(StringTable.StringAt1188(), StringComparison.Ordinal)))
        {
            // Each visible part opens with its own subtitle.
            stack.Children.Add(Subtitle(part.Title));
            // Step numbers are i + 1, so each part counts from 1: a part with three steps shows
            // badges 1, 2 and 3, and the next part starts at 1 again. A part with no steps shows
            // only its subtitle and tip.
            for (var i = 0; i < part.Steps.Length; i++) stack.Children.Add(StepRow(i + 1, part.Steps[i]));
            // The tip callout appears only for non-empty text and always after the last step.
            if (part.Tip.Length > 0) stack.Children.Add(Callout(part.Tip));
        }
        // Entries with an empty Problems array, such as the first, get neither the question
        // heading nor any rows.
        if (tab.Problems.Length != 0)
        {
            // The entry whose Tab is the StringAt1951 text, the last in Guide, gets a different
            // section heading from all the others. This calls the same table entry as that Tab, so
            // changing one means changing both.
            stack.Children.Add(Subtitle(tab.Tab == StringTable.StringAt1951()
                ? StringTable.StringAt1953() : StringTable.StringAt1952()));
            // Questions are filtered more broadly than parts: with the flag off, a question is
            // hidden if the StringAt1188 text appears anywhere in it, not only at the start.
            // Answers are not checked. The heading is still added even if every question is
            // filtered out.
            foreach (var problem in tab.Problems.Where(p =>
                         FeatureFlags.IsEnabled || !p.Question.Contains(StringTable.StringAt1188(), StringComparison.Ordinal)))
            {
                // Each question and answer pair is its own row, capped at the reading width and
                // pinned left, with 8 between rows.
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8),
                    MaxWidth = ReadingWidth, HorizontalAlignment = HorizontalAlignment.Left };
                // The question is set as plain semibold text, so curly quotes in a question are
                // not treated as separate spans.
                row.Children.Add(new TextBlock { Text = problem.Question, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) });
                // The answer uses the quote-aware Prose with no margin, since the row already
                // spaces pairs.
                row.Children.Add(Prose(problem.Answer, new Thickness(0)));
                // Rows follow array order.
                stack.Children.Add(row);
            }
        }
        // The finished stack becomes the content of the tab's ScrollViewer.
        return stack;
    }

    /// <summary>
    /// Heading for each part and for the question list: 16 semibold and wrapping, with 14 above to
    /// set it off from the previous section and 8 below.
    /// </summary>
    private static TextBlock Subtitle(string text) => new()
    {
        Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 8)
    };

    /// <summary>
    /// Reading-width prose: text between curly quotes is set semibold, the rest as plain runs.
    /// </summary>
    private static TextBlock Prose(string text, Thickness margin)
    {
        // The text is built as a list of Runs rather than set through Text, because the runs carry
        // different weights. The block is capped at the shared reading width, and the 22 line
        // height keeps wrapped lines even.
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = margin,
            MaxWidth = ReadingWidth, HorizontalAlignment = HorizontalAlignment.Left,
            LineHeight = 22
        };
        // start is the first character not yet emitted; each pass of the loop emits at most one
        // quoted span plus the plain text before it.
        var start = 0;
        // An empty text never enters the loop and yields a block with no inlines.
        while (start < text.Length)
        {
            // Only the typographic opening quote starts a span; straight double quotes stay plain.
            var open = text.IndexOf('“', start);
            // The close is searched only after the open, so a closing mark earlier in the text is
            // ignored.
            var close = open < 0 ? -1 : text.IndexOf('”', open + 1);
            // With no opening mark, or an opening mark without a close, everything from start on
            // becomes one plain run and the loop stops; for "a “b" the whole string is plain.
            if (open < 0 || close < 0) { block.Inlines.Add(new Run(text[start..])); break; }
            // Plain text before the quote is emitted only if there is some, so two spans back to
            // back produce no empty run between them.
            if (open > start) block.Inlines.Add(new Run(text[start..open]));
            // The span includes both quote marks, since close + 1 is the exclusive end. For "Open
            // “Settings” now": open is 5 and close is 14, giving plain "Open " and semibold
            // "“Settings”"; start becomes 15, no further opening mark is found, and " now" is
            // added as plain.
            block.Inlines.Add(new Run(text[open..(close + 1)]) { FontWeight = FontWeights.SemiBold });
            // Resuming after the close uses each quote pair once, and a stray closing mark outside
            // a span stays plain.
            start = close + 1;
        }
        // Runs appear in the same order as in the text.
        return block;
    }

    /// <summary>
    /// A numbered step: a badge in an auto-width first column, then the action text and optional
    /// reference line in the second. The 892 cap is the 860 reading width plus the 22 badge and its
    /// 10 gap, so the text column still gets the full reading width.
    /// </summary>
    private static UIElement StepRow(int number, StepItem step)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8), MaxWidth = 892,
            HorizontalAlignment = HorizontalAlignment.Left };
        // Auto width, so the first column is exactly the badge plus its margin.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Star width, so the text takes the rest and wraps within it.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The badge's own 10 right margin is the gap before the text.
        grid.Children.Add(Badge(number, new Thickness(0, 0, 10, 0)));
        // Stacks the action and the optional reference line.
        var stack = new StackPanel();
        // The action goes through the quote-aware Prose with no margin.
        stack.Children.Add(Prose(step.Action, new Thickness(0)));
        // The reference line appears only when See has characters.
        if (step.See.Length > 0)
        {
            // The fixed prefix is joined before quote parsing, so quotes in See still come out
            // semibold; 2 above separates it from the action.
            var see = Prose(StringTable.StringAt1954() + step.See, new Thickness(0, 2, 0, 0));
            // Set on the block after its runs exist; the runs have no colour of their own, so they
            // take this dim foreground.
            see.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
            stack.Children.Add(see);
        }
        // Column 1 is the star column.
        Grid.SetColumn(stack, 1);
        // Badge first, text second; they share no cell, so child order here does not affect
        // layering.
        grid.Children.Add(stack);
        // Returned as a UIElement to be stacked under the part's subtitle.
        return grid;
    }

    /// <summary>
    /// A boxed tip after a part's steps: a fixed prefix plus the tip text, in a card sized to its
    /// content.
    /// </summary>
    private static UIElement Callout(string text)
    {
        // double.NaN is WPF's Auto width, so the card fits the prose instead of the fixed 200 used
        // for summary cells. The prefix is joined before parsing, as in StepRow.
        var card = Card(Prose(StringTable.StringAt1955() + text, new Thickness(0)), double.NaN);
        // Capped at 892 like step rows. After Card's 12 side padding and 1-pixel border, 866
        // remains, so the prose still reaches its own 860 cap.
        card.MaxWidth = 892;
        // Pinned left so a short tip does not stretch across the tab.
        card.HorizontalAlignment = HorizontalAlignment.Left;
        // Replaces Card's default margin (10 right, 8 below) with 3 above and below only.
        card.Margin = new Thickness(0, 3, 0, 3);
        return card;
    }

    /// <summary>
    /// A 22×22 numbered disc for steps and summary cells. A Grid stacks the disc and the number in
    /// the same cell.
    /// </summary>
    private static Grid Badge(int number, Thickness margin)
    {
        // Top alignment keeps the badge level with the first line when the neighbouring text wraps
        // onto several lines.
        var grid = new Grid { Width = 22, Height = 22, Margin = margin, VerticalAlignment = VerticalAlignment.Top };
        // No size set, so the ellipse stretches to the grid's 22×22.
        var disc = new Ellipse();
        // Same fill key as the chevrons, rings and centre disc.
        disc.SetResourceReference(Shape.FillProperty, StringTable.StringAt1513());
        // All digits are kept. Two-digit numbers, up to 24 in the longest part, go into the same
        // 22 disc at 12 points.
        var label = new TextBlock { Text = number.ToString(), FontWeight = FontWeights.SemiBold,
            FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Same foreground key as the centre icon, which also sits on this fill.
        label.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt1949());
        // The disc is added first so the number, added second, draws on top of it.
        grid.Children.Add(disc);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>
    /// The numbered summary cells of a guide tab, joined by chevrons.
    /// </summary>
    private static UIElement StripGrid(SummaryItem[] cells)
    {
        // A WrapPanel, so cells flow left to right and break onto new lines when the tab is
        // narrower than the strip. This works because the tab's ScrollViewer disables horizontal
        // scrolling.
        var stack = new WrapPanel { Margin = new Thickness(0, 0, 0, 3) };
        // The index is kept for both the badge number and the rule about placing chevrons.
        for (var i = 0; i < cells.Length; i++)
        {
            // Holds the titled badge row and the optional note.
            var cell = new StackPanel();
            // A two-column grid that puts the badge beside a title that can wrap.
            var title = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            // Auto width, sized to the badge.
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Star width, so the title wraps inside the card.
            title.ColumnDefinitions.Add(new ColumnDefinition());
            // Cell badges count from 1 in array order; this badge has an 8 gap rather than
            // StepRow's 10.
            title.Children.Add(Badge(i + 1, new Thickness(0, 0, 8, 0)));
            // The title is centred vertically against the badge, while the badge stays
            // top-aligned.
            var name = new TextBlock { Text = cells[i].Title, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            // Column 1 is the star column.
            Grid.SetColumn(name, 1);
            title.Children.Add(name);
            cell.Children.Add(title);
            // The note uses the other Prose overload, the bool one, which sets plain Text at 12.5
            // with no quote parsing and no width cap, dimmed because true is passed. Cells with an
            // empty note show only their title.
            if (cells[i].Note.Length > 0) cell.Children.Add(Prose(cells[i].Note, true));
            // Each cell is a fixed 200-wide card, and the title and note wrap inside it.
            var card = Card(cell, 200);
            // Replaces Card's default margin to drop the 10 right gap, since the chevron margins
            // space the cells; the 8 below stays.
            card.Margin = new Thickness(0, 0, 0, 8);
            // Stretch makes cells on the same wrapped line as tall as the tallest one.
            card.VerticalAlignment = VerticalAlignment.Stretch;
            // Cards and chevrons share the one panel, so they wrap together.
            stack.Children.Add(card);
            // A chevron goes only between cells: n cells give n − 1 chevrons, so five cells get
            // four. After wrapping, a chevron can end one line while its next cell starts the
            // following line.
            if (i < cells.Length - 1) stack.Children.Add(Chevron());
        }
        // The panel holds cards and chevrons in alternating order.
        return stack;
    }

    /// <summary>
    /// The arrow drawn between summary cells. Its geometry is parsed from the StringAt1956 path
    /// string on every call, so each chevron has its own geometry.
    /// </summary>
    private static UIElement Chevron()
    {
        // Stroke only, 2 wide, with rounded caps at both ends, inside a 22×16 box. The 8 bottom
        // margin matches the cards' bottom margin, so vertical centring lines up with the card
        // bodies and not their margins.
        var chevron = new Path
        {
            Data = Geometry.Parse(StringTable.StringAt1956()),
            StrokeThickness = 2,
            Width = 22, Height = 16, Margin = new Thickness(6, 0, 6, 8),
            VerticalAlignment = VerticalAlignment.Center, StrokeEndLineCap = PenLineCap.Round,
            StrokeStartLineCap = PenLineCap.Round
        };
        // Same stroke key as the badge discs, so arrows and numbers share a colour.
        chevron.SetResourceReference(Shape.StrokeProperty, StringTable.StringAt1513());
        // Returned as a UIElement for the WrapPanel.
        return chevron;
    }

    /// <summary>
    /// The bordered card behind summary cells and tips: 12/8 padding, a one-pixel border, and
    /// corner, background and border brush all from resource keys. The caller fixes the width, or
    /// passes NaN for auto. The default margin of 10 right and 8 below is overridden by both
    /// callers.
    /// </summary>
    private static Border Card(UIElement child, double width)
    {
        // Child, width, padding, margin and border thickness are set together in one initializer.
        var card = new Border { Child = child, Width = width,
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 10, 8),
            BorderThickness = new Thickness(1) };
        // The border returned by SetCornerResource is kept and receives the remaining setup.
        card = CornerRadiusThemes.SetCornerResource(card, StringTable.StringAt811());
        // Same background key as the banner and the node markers.
        card.SetResourceReference(Border.BackgroundProperty, StringTable.StringAt586());
        // Same border key as frames and the banner.
        card.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());
        // Callers change margin and alignment on the returned card.
        return card;
    }

    /// <summary>
    /// Plain-text variant used for summary notes: no curly-quote bolding and no reading-width cap,
    /// just 12.5-point text with 1 above and below.
    /// </summary>
    private static TextBlock Prose(string text, bool dim)
    {
        // Text is set directly, so no runs are built and quote marks show as ordinary characters.
        var block = new TextBlock
        {
            Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };
        // The foreground is tied to the dim key only when dim is true; otherwise the block
        // inherits its colour.
        if (dim) block.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        // Returned for the caller to add under the cell title.
        return block;
    }

    #endregion
}
