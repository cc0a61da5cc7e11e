using System.Text;
using System.Text.RegularExpressions;

namespace DalveDex.Survey;

/// <summary>
/// The canonical Nigerian states (the 36 states plus the Federal Capital
/// Territory) and their local government areas (LGAs).
///
/// The data is used to reject a place that is not in Nigeria at all, and to check
/// that a claimed state and local government area actually belong together.
///
/// <para><b>Names are matched with surrounding decoration stripped.</b> The bare
/// name is canonical, and a claimed "LAGOS STATE" or "Ikorodu LOCAL GOVERNMENT" is
/// accepted on exactly the same terms as the bare form — the decoration is not the
/// name. But the remaining core must match the canonical name letter for letter
/// (case, spacing and punctuation aside): "Lagos Island" is accepted, "Lagos Islands"
/// is not, because landing on the wrong neighbouring local government area is the
/// surveyor's whole difficulty.</para>
///
/// <para>The Federal Capital Territory is also accepted as "FCT", "Abuja" and
/// "FCT Abuja"; "Lagos" is, by contrast, only ever the state.</para>
///
/// <para>Local government matching is confined to the claimed state, because local
/// government names repeat across the country — Surulere is a local government in
/// both Lagos and Oyo, Obi in both Benue and Nasarawa — and a neighbouring local
/// government is exactly the wrong answer to notice. A second spelling of a local
/// government area is a named alias on one state, never a match across states.</para>
/// </summary>
public static partial class NigerianAdministrativeAreas
{
    /// <summary>The state name used for the national capital territory.</summary>
    public const string FederalCapitalTerritory = "Federal Capital Territory";

    /// <summary>The words that close the line a local government area is filed under.</summary>
    public const string LocalGovernmentSuffix = "LOCAL GOVERNMENT";

    /// <summary>The word that closes the line a state is filed under.</summary>
    public const string StateSuffix = "STATE";

    private const string Data =
        "Abia|Aba North;Aba South;Arochukwu;Bende;Ikwuano;Isiala Ngwa North;Isiala Ngwa South;Isuikwuato;Obi Ngwa;Ohafia;Osisioma;Ugwunagbo;Ukwa East;Ukwa West;Umuahia North;Umuahia South;Umu Nneochi\n" +
        "Adamawa|Demsa;Fufure;Ganye;Gayuk;Gombi;Grie;Hong;Jada;Lamurde;Madagali;Maiha;Mayo Belwa;Michika;Mubi North;Mubi South;Numan;Shelleng;Song;Toungo;Yola North;Yola South\n" +
        "Akwa Ibom|Abak;Eastern Obolo;Eket;Esit Eket;Essien Udim;Etim Ekpo;Etinan;Ibeno;Ibesikpo Asutan;Ibiono Ibom;Ika;Ikono;Ikot Abasi;Ikot Ekpene;Ini;Itu;Mbo;Mkpat Enin;Nsit Atai;Nsit Ibom;Nsit Ubium;Obot Akara;Okobo;Onna;Oron;Oruk Anam;Udung Uko;Ukanafun;Uruan;Urue-Offong/Oruko;Uyo\n" +
        "Anambra|Aguata;Anambra East;Anambra West;Anaocha;Awka North;Awka South;Ayamelum;Dunukofia;Ekwusigo;Idemili North;Idemili South;Ihiala;Njikoka;Nnewi North;Nnewi South;Ogbaru;Onitsha North;Onitsha South;Orumba North;Orumba South;Oyi\n" +
        "Bauchi|Alkaleri;Bauchi;Bogoro;Damban;Darazo;Dass;Gamawa;Ganjuwa;Giade;Itas/Gadau;Jama'are;Katagum;Kirfi;Misau;Ningi;Shira;Tafawa Balewa;Toro;Warji;Zaki\n" +
        "Bayelsa|Brass;Ekeremor;Kolokuma/Opokuma;Nembe;Ogbia;Sagbama;Southern Ijaw;Yenagoa\n" +
        "Benue|Ado;Agatu;Apa;Buruku;Gboko;Guma;Gwer East;Gwer West;Katsina-Ala;Konshisha;Kwande;Logo;Makurdi;Obi;Ogbadibo;Ohimini;Oju;Okpokwu;Otukpo;Tarka;Ukum;Ushongo;Vandeikya\n" +
        "Borno|Abadam;Askira/Uba;Bama;Bayo;Biu;Chibok;Damboa;Dikwa;Gubio;Guzamala;Gwoza;Hawul;Jere;Kaga;Kala/Balge;Konduga;Kukawa;Kwaya Kusar;Mafa;Magumeri;Maiduguri;Marte;Mobbar;Monguno;Ngala;Nganzai;Shani\n" +
        "Cross River|Abi;Akamkpa;Akpabuyo;Bakassi;Bekwarra;Biase;Boki;Calabar Municipal;Calabar South;Etung;Ikom;Obanliku;Obubra;Obudu;Odukpani;Ogoja;Yakuur;Yala\n" +
        "Delta|Aniocha North;Aniocha South;Bomadi;Burutu;Ethiope East;Ethiope West;Ika North East;Ika South;Isoko North;Isoko South;Ndokwa East;Ndokwa West;Okpe;Oshimili North;Oshimili South;Patani;Sapele;Udu;Ughelli North;Ughelli South;Ukwuani;Uvwie;Warri North;Warri South;Warri South West\n" +
        "Ebonyi|Abakaliki;Afikpo North;Afikpo South;Ebonyi;Ezza North;Ezza South;Ikwo;Ishielu;Ivo;Izzi;Ohaukwu;Ohaozara;Onicha\n" +
        "Edo|Akoko-Edo;Egor;Esan Central;Esan North-East;Esan South-East;Esan West;Etsako Central;Etsako East;Etsako West;Igueben;Ikpoba Okha;Orhionmwon;Oredo;Ovia North-East;Ovia South-West;Owan East;Owan West;Uhunmwonde\n" +
        "Ekiti|Ado Ekiti;Efon;Ekiti East;Ekiti South-West;Ekiti West;Emure;Gbonyin;Ido Osi;Ijero;Ikere;Ikole;Ilejemeje;Irepodun/Ifelodun;Ise/Orun;Moba;Oye\n" +
        "Enugu|Aninri;Awgu;Enugu East;Enugu North;Enugu South;Ezeagu;Igbo Etiti;Igbo Eze North;Igbo Eze South;Isi Uzo;Nkanu East;Nkanu West;Nsukka;Oji River;Udenu;Udi;Uzo-Uwani\n" +
        "Gombe|Akko;Balanga;Billiri;Dukku;Funakaye;Gombe;Kaltungo;Kwami;Nafada;Shongom;Yamaltu/Deba\n" +
        "Imo|Aboh Mbaise;Ahiazu Mbaise;Ehime Mbano;Ezinihitte;Ideato North;Ideato South;Ihitte/Uboma;Ikeduru;Isiala Mbano;Isu;Mbaitoli;Ngor Okpala;Njaba;Nkwerre;Nwangele;Obowo;Oguta;Ohaji/Egbema;Okigwe;Orlu;Orsu;Oru East;Oru West;Owerri Municipal;Owerri North;Owerri West;Unuimo\n" +
        "Jigawa|Auyo;Babura;Biriniwa;Birnin Kudu;Buji;Dutse;Gagarawa;Garki;Gumel;Guri;Gwaram;Gwiwa;Hadejia;Jahun;Kafin Hausa;Kaugama;Kazaure;Kiri Kasama;Kiyawa;Maigatari;Malam Madori;Miga;Ringim;Roni;Sule Tankarkar;Taura;Yankwashi\n" +
        "Kaduna|Birnin Gwari;Chikun;Giwa;Igabi;Ikara;Jaba;Jema'a;Kachia;Kaduna North;Kaduna South;Kagarko;Kajuru;Kaura;Kauru;Kubau;Kudan;Lere;Makarfi;Sabon Gari;Sanga;Soba;Zangon Kataf;Zaria\n" +
        "Kano|Ajingi;Albasu;Bagwai;Bebeji;Bichi;Bunkure;Dala;Dambatta;Dawakin Kudu;Dawakin Tofa;Doguwa;Fagge;Gabasawa;Garko;Garun Mallam;Gaya;Gezawa;Gwale;Gwarzo;Kabo;Kano Municipal;Karaye;Kibiya;Kiru;Kumbotso;Kunchi;Kura;Madobi;Makoda;Minjibir;Nasarawa;Rano;Rimin Gado;Rogo;Shanono;Sumaila;Takai;Tarauni;Tofa;Tsanyawa;Tudun Wada;Ungogo;Warawa;Wudil\n" +
        "Katsina|Bakori;Batagarawa;Batsari;Baure;Bindawa;Charanchi;Dandume;Danja;Dan Musa;Daura;Dutsi;Dutsin Ma;Faskari;Funtua;Ingawa;Jibia;Kafur;Kaita;Kankara;Kankia;Katsina;Kurfi;Kusada;Mai'Adua;Malumfashi;Mani;Mashi;Matazu;Musawa;Rimi;Sabuwa;Safana;Sandamu;Zango\n" +
        "Kebbi|Aleiro;Arewa Dandi;Argungu;Augie;Bagudo;Birnin Kebbi;Bunza;Dandi;Fakai;Gwandu;Jega;Kalgo;Koko/Besse;Maiyama;Ngaski;Sakaba;Shanga;Suru;Wasagu/Danko;Yauri;Zuru\n" +
        "Kogi|Adavi;Ajaokuta;Ankpa;Bassa;Dekina;Ibaji;Idah;Igalamela Odolu;Ijumu;Kabba/Bunu;Kogi;Lokoja;Mopa Muro;Ofu;Ogori/Magongo;Okehi;Okene;Olamaboro;Omala;Yagba East;Yagba West\n" +
        "Kwara|Asa;Baruten;Edu;Ekiti;Ifelodun;Ilorin East;Ilorin South;Ilorin West;Irepodun;Isin;Kaiama;Moro;Offa;Oke Ero;Oyun;Pategi\n" +
        "Lagos|Agege;Ajeromi-Ifelodun;Alimosho;Amuwo-Odofin;Apapa;Badagry;Epe;Eti-Osa;Ibeju-Lekki;Ifako-Ijaiye;Ikeja;Ikorodu;Kosofe;Lagos Island;Lagos Mainland;Mushin;Ojo;Oshodi-Isolo;Shomolu;Surulere\n" +
        "Nasarawa|Akwanga;Awe;Doma;Karu;Keana;Keffi;Kokona;Lafia;Nasarawa;Nasarawa Egon;Obi;Toto;Wamba\n" +
        "Niger|Agaie;Agwara;Bida;Borgu;Bosso;Chanchaga;Edati;Gbako;Gurara;Katcha;Kontagora;Lapai;Lavun;Magama;Mariga;Mashegu;Mokwa;Moya;Paikoro;Rafi;Rijau;Shiroro;Suleja;Tafa;Wushishi\n" +
        "Ogun|Abeokuta North;Abeokuta South;Ado-Odo/Ota;Egbado North;Egbado South;Ewekoro;Ifo;Ijebu East;Ijebu North;Ijebu North East;Ijebu Ode;Ikenne;Imeko Afon;Ipokia;Obafemi Owode;Odeda;Odogbolu;Ogun Waterside;Remo North;Sagamu\n" +
        "Ondo|Akoko North-East;Akoko North-West;Akoko South-East;Akoko South-West;Akure North;Akure South;Ese Odo;Idanre;Ifedore;Ilaje;Ile Oluji/Okeigbo;Irele;Odigbo;Okitipupa;Ondo East;Ondo West;Ose;Owo\n" +
        "Osun|Atakunmosa East;Atakunmosa West;Aiyedaade;Aiyedire;Boluwaduro;Boripe;Ede North;Ede South;Egbedore;Ejigbo;Ife Central;Ife East;Ife North;Ife South;Ifedayo;Ifelodun;Ila;Ilesa East;Ilesa West;Irepodun;Irewole;Isokan;Iwo;Obokun;Odo Otin;Ola Oluwa;Olorunda;Oriade;Orolu;Osogbo\n" +
        "Oyo|Afijio;Akinyele;Atiba;Atisbo;Egbeda;Ibadan North;Ibadan North-East;Ibadan North-West;Ibadan South-East;Ibadan South-West;Ibarapa Central;Ibarapa East;Ibarapa North;Ido;Irepo;Iseyin;Itesiwaju;Iwajowa;Kajola;Lagelu;Ogbomosho North;Ogbomosho South;Ogo Oluwa;Olorunsogo;Oluyole;Ona Ara;Orelope;Ori Ire;Oyo East;Oyo West;Saki East;Saki West;Surulere\n" +
        "Plateau|Barkin Ladi;Bassa;Bokkos;Jos East;Jos North;Jos South;Kanam;Kanke;Langtang North;Langtang South;Mangu;Mikang;Pankshin;Qua'an Pan;Riyom;Shendam;Wase\n" +
        "Rivers|Abua/Odual;Ahoada East;Ahoada West;Akuku-Toru;Andoni;Asari-Toru;Bonny;Degema;Eleme;Emohua;Etche;Gokana;Ikwerre;Khana;Obio/Akpor;Ogba/Egbema/Ndoni;Ogu/Bolo;Okrika;Omuma;Opobo/Nkoro;Oyigbo;Port Harcourt;Tai\n" +
        "Sokoto|Binji;Bodinga;Dange Shuni;Gada;Goronyo;Gudu;Gwadabawa;Illela;Isa;Kebbe;Kware;Rabah;Sabon Birni;Shagari;Silame;Sokoto North;Sokoto South;Tambuwal;Tangaza;Tureta;Wamako;Wurno;Yabo\n" +
        "Taraba|Ardo Kola;Bali;Donga;Gashaka;Gassol;Ibi;Jalingo;Karim Lamido;Kumi;Lau;Sardauna;Takum;Ussa;Wukari;Yorro;Zing\n" +
        "Yobe|Bade;Bursari;Damaturu;Fika;Fune;Geidam;Gujba;Gulani;Jakusko;Karasuwa;Machina;Nangere;Nguru;Potiskum;Tarmuwa;Yunusari;Yusufari\n" +
        "Zamfara|Anka;Bakura;Birnin Magaji/Kiyaw;Bukkuyum;Bungudu;Gummi;Gusau;Kaura Namoda;Maradun;Maru;Shinkafi;Talata Mafara;Tsafe;Zurmi\n" +
        "Federal Capital Territory|Abaji;Bwari;Gwagwalada;Kuje;Kwali;Municipal Area Council";

    // Local government areas that are often written under a second name. Each
    // alias is bound to one state and resolves to that state's canonical spelling.
    private static readonly (string State, string Written, string Canonical)[] Aliases =
    [
        ("Ogun", "Shagamu", "Sagamu"),
        ("Lagos", "Eti Osa", "Eti-Osa"),
        ("Kano", "Kano Municipal Council", "Kano Municipal"),
        ("Federal Capital Territory", "Abuja Municipal", "Municipal Area Council"),
        ("Federal Capital Territory", "AMAC", "Municipal Area Council"),
    ];

    /// <summary>
    /// The registry is parsed once, on first use. Lazy's default mode is thread-safe, so concurrent
    /// first callers share one parse.
    /// </summary>
    private static readonly Lazy<Registry> Loaded = new(Load);

    /// <summary>
    /// The 37 state names — the 36 states and the Federal Capital Territory — in
    /// the data's order, which is alphabetical with the FCT last.
    /// </summary>
    public static IReadOnlyList<string> States => Loaded.Value.States;

    /// <summary>The number of local government areas across the country.</summary>
    public static int LocalGovernmentAreaCount => Loaded.Value.ByState.Values.Sum(v => v.Count);

    /// <summary>The canonical local government areas of a state, or nothing if the state is unknown.</summary>
    public static IReadOnlyList<string> LocalGovernmentAreas(string state)
    {
        // Any accepted spelling of the state works here, "Lagos State" or "FCT". An unrecognised
        // state returns an empty list rather than throwing.
        return TryResolveState(state, out var canonical)
            ? Loaded.Value.ByState[canonical]
            : Array.Empty<string>();
    }

    /// <summary>True when the text names one of the 36 states or the FCT.</summary>
    public static bool IsState(string? state) => TryResolveState(state, out _);

    /// <summary>True when the state exists in Nigeria and owns the local government area.</summary>
    public static bool IsValid(string? state, string? localGovernmentArea) =>
        TryResolveState(state, out var canonical)
        && TryResolveLocalGovernmentArea(canonical, localGovernmentArea, out _);

    /// <summary>
    /// Resolves free text to one of the 37 state names, or returns false. The text
    /// is matched with a trailing "state" decoration removed, so the decorated
    /// spelling a form produces and the bare name are the same answer. The state
    /// comes back in its canonical spelling.
    /// </summary>
    public static bool TryResolveState(string? text, out string state)
    {
        // The out value is empty whenever false is returned.
        state = string.Empty;
        // The suffix is stripped before the key is formed, so the regex still sees the spaces it
        // needs.
        var key = Key(StripSuffix(text, StateWords()));
        // An input that is only decoration or punctuation ends up here with nothing to look up.
        if (key.Length == 0) return false;
        if (Loaded.Value.StateKeys.TryGetValue(key, out var found))
        {
            state = found;
            return true;
        }
        // These FCT spellings are tried only after the real state keys miss. "Abuja" is not a
        // state name in the data, so it cannot collide with one.
        if (key is "fct" or "abuja" or "fctabuja" or "federalcapitalterritoryabuja")
        {
            state = FederalCapitalTerritory;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves free text to a local government area of the given state, or returns
    /// false. Names are confined to the state: the same name in another state is
    /// never guessed at. The text is matched with "LGA"/"Local Government Area"
    /// decoration removed, so a bare name, its decorated spelling and an alias the
    /// state knows (Eti Osa in Lagos) are all the same answer. The local government
    /// area comes back in its canonical spelling.
    /// </summary>
    public static bool TryResolveLocalGovernmentArea(string? state, string? text, out string localGovernmentArea)
    {
        localGovernmentArea = string.Empty;
        // The state is resolved first, and any spelling TryResolveState accepts ("FCT", "Ogun
        // State") selects that state's areas. An unknown state rejects every area.
        if (!TryResolveState(state, out var canonicalState)) return false;
        var key = Key(StripSuffix(text, LocalGovernmentWords()));
        if (key.Length == 0) return false;
        // The indexer cannot miss, because canonicalState came from the same registry whose states
        // all have an entry in LgaKeys.
        if (Loaded.Value.LgaKeys[canonicalState].TryGetValue(key, out var found))
        {
            localGovernmentArea = found;
            return true;
        }
        // Aliases are consulted only after the canonical names miss. Each alias applies only
        // within its own state, so "Eti Osa" claimed under Oyo still fails.
        foreach (var (aliasState, written, canonical) in Aliases)
        {
            // The alias is keyed the same way as the input, so "eti-osa", "ETI OSA" and "Eti Osa
            // LGA" all match the Lagos alias.
            if (aliasState != canonicalState || Key(written) != key) continue;
            // The alias's canonical spelling is returned as written in Aliases, so it must match a
            // name in that state's data for callers to find it in LocalGovernmentAreas.
            localGovernmentArea = canonical;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The ALL-CAPS line a state is filed under, "<c>OGUN STATE</c>". The
    /// <see cref="FederalCapitalTerritory"/> is not a state and carries no "STATE".
    /// </summary>
    public static string StateLine(string state)
    {
        // Unlike the resolvers, the line builders throw on null, empty or whitespace input instead
        // of returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        // The name is used as given, not resolved, so "Lagos State" would become "LAGOS STATE
        // STATE". Callers are expected to pass a canonical state name.
        var name = state.Trim().ToUpperInvariant();
        // Only the exact territory name, case aside, skips "STATE". "FCT" passed here becomes "FCT
        // STATE".
        return string.Equals(state.Trim(), FederalCapitalTerritory, StringComparison.OrdinalIgnoreCase)
            ? name
            : name + " STATE";
    }

    /// <summary>The ALL-CAPS line an LGA is filed under, "<c>IKEJA LOCAL GOVERNMENT</c>".</summary>
    public static string LocalGovernmentLine(string localGovernmentArea)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localGovernmentArea);
        // For example, " Ikeja " becomes "IKEJA LOCAL GOVERNMENT". The input is not checked
        // against any state.
        return localGovernmentArea.Trim().ToUpperInvariant() + " LOCAL GOVERNMENT";
    }

    /// <summary>Lower-cases the letters and drops spacing and punctuation, so "Eti-Osa", "Eti Osa" and "ETI OSA" share one key.</summary>
    private static string Key(string? text)
    {
        // Null, empty and whitespace-only text give an empty key, which every resolver treats as
        // no match.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        // Only letters survive, so digits are dropped along with spaces, hyphens, slashes and
        // apostrophes. "Jama'are" and "Jamaare" share the key "jamaare".
        foreach (var c in text)
            if (char.IsLetter(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // Removes the trailing decoration the pattern matches.
    private static string StripSuffix(string? text, Regex words) =>
        text is null ? string.Empty : words.Replace(text.Trim(), string.Empty).Trim();

    /// <summary>
    /// The \s+ requires whitespace before "state", so only a trailing separate word is removed.
    /// "Lagos State" becomes "Lagos", while a lone "State" is kept whole and then fails to resolve.
    /// </summary>
    [GeneratedRegex(@"\s+state\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StateSuffixRegex();

    /// <summary>
    /// This accepts "Local Government", "Local Govt", "Local Government Area" and dotted or bare
    /// "LGA". Like the state pattern, it needs a space before the decoration, so "Ikeja L.G.A."
    /// strips to "Ikeja".
    /// </summary>
    [GeneratedRegex(@"\s+(local\s+gov\w*(\s+area)?|l\.?g\.?a\.?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LocalGovernmentSuffixRegex();

    private static Regex StateWords() => StateSuffixRegex();

    private static Regex LocalGovernmentWords() => LocalGovernmentSuffixRegex();

    private static Registry Load()
    {
        var states = new List<string>();
        var byState = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var stateKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        var lgaKeys = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        // Each line is "State|area;area;…". Empty lines are skipped, and names are trimmed so that
        // stray spaces around separators never reach a key.
        foreach (var line in Data.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A line without a "|" would fail at parts[1] and stop the load.
            var parts = line.Split('|');
            var state = parts[0].Trim();
            // The areas are sorted case-insensitively here, so ByState, and with it
            // LocalGovernmentAreas, returns them alphabetically rather than in the data's order.
            var localGovernmentAreas = parts[1]
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            states.Add(state);
            byState[state] = localGovernmentAreas;
            // The state key is formed the same way as lookup keys, so "Cross River" is stored as
            // "crossriver" and "CROSS-RIVER" finds it.
            stateKeys[Key(state)] = state;
            // ToDictionary throws on a duplicate key, so two areas of one state whose names differ
            // only in spacing, punctuation or case would make the whole load fail. Areas with the
            // same name in different states are fine, because each state gets its own dictionary.
            lgaKeys[state] = localGovernmentAreas.ToDictionary(Key, n => n, StringComparer.Ordinal);
        }
        return new Registry(states, byState, stateKeys, lgaKeys);
    }

    /// <summary>
    /// Registry holds four views of one parse: the state order, each state's sorted areas, the
    /// state keys, and each state's area keys, all keyed by canonical state name.
    /// </summary>
    private sealed record Registry(
        IReadOnlyList<string> States,
        IReadOnlyDictionary<string, IReadOnlyList<string>> ByState,
        IReadOnlyDictionary<string, string> StateKeys,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LgaKeys);
}
