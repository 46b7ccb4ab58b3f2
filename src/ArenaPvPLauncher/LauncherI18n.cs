/*
 * Holds the launcher's current interface language as process-wide static state and turns English
 * text into the Spanish to show when that language is active. SetLanguage is the only writer of
 * CurrentLanguage. The other helpers all read it through IsSpanish and pass their input through
 * unchanged while English is active. T picks between two strings the caller supplies.
 * AppendLangParam tags URLs, TranslateNewsText looks up fixed news titles and bodies in a table,
 * and TranslateEngineText matches status messages first exactly and then against numeric or
 * free-text patterns. Text that was produced before a language change is not retranslated, so
 * callers must ask again after calling SetLanguage.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ArenaPvPLauncher;

/// <summary>
/// Launcher interface language (English / Spanish).
/// </summary>
public static class LauncherI18n
{
    /// <summary>
    /// Starts as "en". Because the setter is private and only SetLanguage assigns it, the value is
    /// always exactly "en" or "es", in lowercase.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en";

    /// <summary>
    /// Compared case-insensitively even though SetLanguage already stores lowercase. Every
    /// translation helper below gates on this property, so flipping the language changes all of
    /// their results at once.
    /// </summary>
    public static bool IsSpanish =>
        string.Equals(CurrentLanguage, "es", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts any input without throwing. Null, empty strings and unknown codes all fall back to
    /// English, so the launcher cannot end up in an undefined language.
    /// </summary>
    public static void SetLanguage(string? lang)
    {
        // The input is trimmed and then compared ordinally without regard to case. " ES " and "es"
        // both give "es". Region forms such as "es-ES" or "es_MX" are not equal to "es", so they
        // give "en".
        CurrentLanguage = string.Equals(lang?.Trim(), "es", StringComparison.OrdinalIgnoreCase)
            ? "es"
            : "en";
    }

    /// <summary>
    /// Performs no lookup. The caller supplies both wordings and the current language picks one,
    /// which suits fixed UI labels where the Spanish text is known at the call site.
    /// </summary>
    public static string T(string en, string es) => IsSpanish ? es : en;

    /// <summary>
    /// Adds a Spanish language query parameter to web links opened from the launcher. In English
    /// mode the URL is returned untouched, so English pages keep their default language.
    /// </summary>
    public static string AppendLangParam(string url)
    {
        // Null, empty and blank URLs are returned as given, including null itself, so no separator
        // is ever attached to an empty string.
        if (string.IsNullOrWhiteSpace(url) || !IsSpanish)
            return url;
        // Any occurrence of "lang=", in any letter case and anywhere in the string, counts as a
        // language already being set, so the parameter is never added twice.
        if (url.Contains("lang=", StringComparison.OrdinalIgnoreCase))
            return url;
        // The separator depends only on whether a '?' exists anywhere in the URL. "/news" becomes
        // "/news?lang=es", while "/news?id=3" becomes "/news?id=3&lang=es".
        var sep = url.Contains('?') ? '&' : '?';
        // The value is always the literal "es", because this line is only reached in Spanish mode.
        return url + sep + "lang=es";
    }

    /// <summary>
    /// Translates a news title or body only when the whole text matches an entry in ExactNewsEs.
    /// Partial or edited posts are not translated and fall through as the English original.
    /// </summary>
    public static string TranslateNewsText(string text)
    {
        // Null becomes an empty string, so callers can bind the result directly. Blank text, and
        // any text in English mode, comes back exactly as passed.
        if (string.IsNullOrWhiteSpace(text) || !IsSpanish)
            return text ?? "";
        // The lookup key is trimmed and compared with the table's OrdinalIgnoreCase comparer, so
        // surrounding whitespace and letter case do not prevent a match. On a miss the original,
        // untrimmed text is returned.
        return ExactNewsEs.TryGetValue(text.Trim(), out var es) ? es : text;
    }

    /// <summary>Translate dynamic engine status strings.</summary>
    public static string TranslateEngineText(string? text)
    {
        // Null becomes an empty string, and blank or English-mode text is returned unchanged. This
        // mirrors TranslateNewsText, so both helpers can be applied to every displayed message.
        if (string.IsNullOrWhiteSpace(text) || !IsSpanish)
            return text ?? "";

        // Matching uses the trimmed text throughout. Only the final fallthrough returns the
        // caller's original string with its whitespace intact.
        var t = text.Trim();

        // Fixed messages are checked first with an exact, case-sensitive string switch. Any
        // difference in wording, case or punctuation skips this block and moves on to the patterns
        // below.
        switch (t)
        {
            case "Connecting to update server...":
                return "Conectando al servidor de actualizaciones...";
            case "Full H5 Client Not Detected":
                return "Cliente Completo H5 No Detectado";
            case "Click INSTALL CLIENT to download (~5.5 GB), or select your existing folder.":
                return "Haz clic en INSTALAR CLIENTE para descargar (~5.5 GB), o elige tu carpeta existente.";
            case "Click INSTALL CLIENT to download the full H5 client, or select your existing folder.":
                return "Haz clic en INSTALAR CLIENTE para descargar el cliente H5 completo, o elige tu carpeta existente.";
            case "Ready to Play":
                return "Listo para Jugar";
            case "Verifying SHA-256 package integrity":
                return "Verificando integridad SHA-256 del paquete";
            case "Restarting launcher...":
                return "Reiniciando launcher...";
            case "Base Client Installed!":
                return "¡Cliente Base Instalado!";
            case "Checking SHA-256 checksum":
                return "Verificando suma de comprobación SHA-256";
            case "Checking SHA-256 integrity":
                return "Verificando integridad SHA-256";
            case "No saved session.":
                return "No hay sesión guardada.";
        }

        // Each pattern is anchored with ^ and $, so it must cover the whole trimmed message.
        // Captured numbers and names are copied verbatim into the Spanish template. "All 120
        // tracked files are up to date." becomes "Los 120 archivos rastreados están actualizados."
        var m = Regex.Match(t, @"^All (\d+) tracked files are up to date\.$");
        if (m.Success)
            return $"Los {m.Groups[1].Value} archivos rastreados están actualizados.";

        // Both counts are reused in order. "Updated 3 of 120 files. Ready to play!" yields "Se
        // actualizaron 3 de 120 archivos. ¡Listo para jugar!"
        m = Regex.Match(t, @"^Updated (\d+) of (\d+) files\. Ready to play!$");
        if (m.Success)
            return $"Se actualizaron {m.Groups[1].Value} de {m.Groups[2].Value} archivos. ¡Listo para jugar!";

        // The parentheses and dots are escaped, so only the literal form "Checking files (n/m)..."
        // matches. "Checking files (40/120)..." becomes "Verificando archivos (40/120)...".
        m = Regex.Match(t, @"^Checking files \((\d+)/(\d+)\)\.\.\.$");
        if (m.Success)
            return $"Verificando archivos ({m.Groups[1].Value}/{m.Groups[2].Value})...";

        // The version capture is free text, so "v1.6.0" and any other suffix are carried over
        // unchanged as long as the message ends with three dots.
        m = Regex.Match(t, @"^Downloading Arena PVP Launcher v(.+)\.\.\.$");
        if (m.Success)
            return $"Descargando Arena PVP Launcher v{m.Groups[1].Value}...";

        m = Regex.Match(t, @"^Applying Launcher v(.+)\.\.\.$");
        if (m.Success)
            return $"Aplicando Launcher v{m.Groups[1].Value}...";

        // The patterns are tried in sequence and the first success returns, so this order decides
        // which template a message receives when several patterns could fit.
        m = Regex.Match(t, @"^Updating launcher to v(.+)\.\.\.$");
        if (m.Success)
            return $"Actualizando launcher a v{m.Groups[1].Value}...";

        // Any remainder after "Downloading " is accepted, including the launcher download message
        // above. That message yields identical Spanish through either pattern, so the order
        // between the two does not change the output.
        m = Regex.Match(t, @"^Downloading (.+)$");
        if (m.Success)
            return $"Descargando {m.Groups[1].Value}";

        // This form needs a trailing "(n/m)" with no dots. "Extracting Music (2/5)" becomes
        // "Extrayendo Music (2/5)", and the captured name is left in English.
        m = Regex.Match(t, @"^Extracting (.+) \((\d+)/(\d+)\)$");
        if (m.Success)
            return $"Extrayendo {m.Groups[1].Value} ({m.Groups[2].Value}/{m.Groups[3].Value})";

        // This form catches the dotted extraction message instead. "Extracting Music..." becomes
        // "Extrayendo Music...".
        m = Regex.Match(t, @"^Extracting (.+)\.\.\.$");
        if (m.Success)
            return $"Extrayendo {m.Groups[1].Value}...";

        // Must be tested before the general Verifying pattern below. Otherwise "Verifying cached
        // X..." would match that pattern and become "Verificando cached X...", leaving "cached" in
        // English.
        m = Regex.Match(t, @"^Verifying cached (.+)\.\.\.$");
        if (m.Success)
            return $"Verificando archivo en caché {m.Groups[1].Value}...";

        // Catches any remaining "Verifying <something>..." message. The fixed SHA-256 verification
        // messages have no trailing dots and are already handled by the switch, so they never
        // reach this line.
        m = Regex.Match(t, @"^Verifying (.+)\.\.\.$");
        if (m.Success)
            return $"Verificando {m.Groups[1].Value}...";

        // The trailing capture is copied as is, so whatever follows "on" stays in its original
        // language.
        m = Regex.Match(t, @"^Connection interrupted on (.+)$");
        if (m.Success)
            return $"Conexión interrumpida en {m.Groups[1].Value}";

        // Three numeric groups are mapped in order. "Retrying automatically in 5s (attempt
        // 2/3)..." becomes "Reintentando automáticamente en 5s (intento 2/3)...".
        m = Regex.Match(t, @"^Retrying automatically in (\d+)s \(attempt (\d+)/(\d+)\)\.\.\.$");
        if (m.Success)
            return $"Reintentando automáticamente en {m.Groups[1].Value}s (intento {m.Groups[2].Value}/{m.Groups[3].Value})...";

        // The literal "pack(s)" and both parenthesized parts are escaped. Only the exact English
        // wording with two numbers is recognized, for example "Installed 4 pack(s) (1 already
        // present). Applying Arena PVP patch...".
        m = Regex.Match(t, @"^Installed (\d+) pack\(s\) \((\d+) already present\)\. Applying Arena PVP patch\.\.\.$");
        if (m.Success)
            return $"Instalados {m.Groups[1].Value} paquete(s) ({m.Groups[2].Value} ya presentes). Aplicando parche de Arena PVP...";

        // Only "files" is translated, and the parenthesized part and the text after "->" are kept.
        // "12 files (340 MB) -> Game" becomes "12 archivos (340 MB) -> Game".
        m = Regex.Match(t, @"^(\d+) files \((.+)\) -> (.+)$");
        if (m.Success)
            return $"{m.Groups[1].Value} archivos ({m.Groups[2].Value}) -> {m.Groups[3].Value}";

        // The message must end with a single period after the captured text, which becomes the
        // place name in the Spanish sentence.
        m = Regex.Match(t, @"^Full client ready in (.+)\.$");
        if (m.Success)
            return $"Cliente completo listo en {m.Groups[1].Value}.";

        // Messages that match neither the switch nor any pattern are returned in their original
        // English form, untrimmed, so a new message stays readable even though it is not
        // translated.
        return text;
    }

    /// <summary>Spanish translations for news rows (match by English title/body).</summary>
    private static readonly Dictionary<string, string> ExactNewsEs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Open Beta Update: 33% Enchant Rebalance, Spoil/Sweep Auto-Farm, Main-Class Auto-Setup & 0-Weight Supplies!"] =
            "Actualización Beta Abierta: Rebalanceo de Encantamiento al 33%, Auto-Farm Spoil/Sweep, Auto-Configuración por Clase Principal y Suministros de Peso 0",
        ["Arena PVP is running in Open Beta (Live Server launch date TBA)! Latest live updates: Enchant rate tuned to 33% above safe (+3 / +4 full-body, +10 max cap); Blessed Scrolls keep your item, unequip it, and reset to safe +3/+4 on failure; Ancient/Divine Enchant Crystals, Backup/Auxiliary Stones & Scrolls of Destruction are disabled. Built-in Auto-Farm now includes Substack Main-Class Priority Auto-Setup (checks your active combo's Main Class first, filters weapon-locked skills, auto-adopts Spoil + Sweeper for Dwarf Spoilers & Main-Class Cubics), full Spoil & Sweeper corpse automation, and automatic anchor reset on start. Also live: Mana Potion set to 900 MP / 9s fixed cooldown, 0 weight (server & client) on all Attribute Stones/Crystals, Mana & Healing Potions, Gemstones, Soulshots/Spiritshots (incl. Pet/Beast) & Enchant Scrolls, 24 key supplies protected from accidental selling, Cemetery Farm Zone boosted with Gemstone S drops, 1-5x random Noble Stones & high-rate Dwarf Spoil tables, and redesigned ALT+B Community Hub banners!"] =
            "¡Arena PVP está operando en Beta Abierta (fecha del Servidor Oficial por definir)! Últimas mejoras activas: tasa de encantamiento ajustada al 33% sobre seguro (+3 / +4 cuerpo completo, tope +10); los Pergaminos Benditos conservan tu ítem, lo desequipan y reinician a seguro +3/+4 al fallar; Cristales Ancient/Divine, Piedras Auxiliares y Pergaminos de Destrucción desactivados. El Auto-Farm integrado incluye Auto-Configuración con Prioridad a Clase Principal Substack (detecta primero la Clase Principal de tu combo activo, filtra skills incompatibles con tu arma y adopta Spoil + Sweeper para Enanos y Cúbicos), automatización total de Spoil/Sweeper y reinicio del punto de anclaje al iniciar. También activo: Poción de Maná en 900 MP / 9s de reutilización fija, peso 0 (servidor y cliente) en Piedras/Cristales de Atributo, Pociones, Gemstones, Soulshots/Spiritshots y Pergaminos de Encantamiento, 24 suministros protegidos contra venta accidental, Zona Cementerio mejorada con Gemstone S, 1-5x Noble Stones y Spoil Enano aumentado, y banners rediseñados en ALT+B.",
        ["Multi-Combo 1+1 Substack (Up to 5 Slots!), Smart Pet/Cubic Auto-Farm & 24/7 Seven Signs!"] =
            "Substack Multi-Combo 1+1 (¡Hasta 5 Ranuras!), Auto-Farm Inteligente de Mascotas/Cúbicos y Seven Signs 24/7",
        ["Major update live! Unlock up to 5 completely independent 1+1 Substack Combos on one character at Aurelia (1 Arena Coin per extra slot, starting at Lv. 40 with separate skills, enchants, dyes, shortcuts, Certifications & Auto-Farm presets; Olympiad & Hero skills stay exclusive to Pureblood Main Combo #1, and class swaps now show a skill-loss confirmation popup). Built-in Auto-Farm now paginates 100% of your character, Rush/Blink, symbol, pet, cubic & augment skills, targets & triggers Servitor/Pet heals, buffs, resummons and Cubics intelligently (respecting Cubic Mastery slot caps), and skips player self-heals during triggered Celestial. Also live: Special 3-Tier Cemetery Farm Zone (Moirai S80 through Vorpal + Mid-S84 + Red Zone Arena Coins), Blacksmith of Mammon permanently in Giran, 24/7 open Seven Signs Catacombs & Necropolis, Fiorella Global Gatekeeper in every town, dedicated SA Crystals menu at Mirellas, and Level 76 Friend Referral rewards!"] =
            "¡Gran actualización activa! Desbloquea hasta 5 Combos Substack 1+1 independientes en un mismo personaje con Aurelia (1 Arena Coin por ranura extra, inicio Nv. 40 con skills, encantamientos, tatuajes, barras, Certificaciones y Auto-Farm separados; Olimpiada y skills de Héroe exclusivos del Combo Principal #1 Pureblood). El Auto-Farm pagina el 100% de tus skills, incluye mascotas, cúbicos y augments, y evita auto-curaciones durante Celestial. También activo: Zona Cementerio de 3 Niveles, Blacksmith of Mammon en Giran, Seven Signs 24/7, Fiorella en cada ciudad, menú dedicado de Cristales SA en Mirellas y Referidos en Nv. 76.",
        ["Launcher v1.6.0: Kinetic Esports Redesign & New Winged Pureblood vs Mutant Emblem!"] =
            "Launcher v1.6.0: Rediseño Kinetic Esports y Nuevo Emblema Alado Pureblood vs Mutant",
        ["ArenaPvPLauncher v1.6.0 matches our brand-new Kinetic Esports website! Featuring the Pureblood vs Mutant diagonal clash backdrop, our new winged dual-faction crest & Windows icon, artwork-backed Bloodline Realm duel cards, electric cyan chamfered PLAY button, Cyan-to-Crimson energy progress bar, quick Epic Bosses nav link, and redesigned Cabinet Sign-In overlay. Existing launchers update automatically!"] =
            "¡ArenaPvPLauncher v1.6.0 combina con nuestro sitio Kinetic Esports! Incluye el fondo Pureblood vs Mutant, nuestro emblema alado de doble facción, tarjetas Bloodline ilustradas, botón JUGAR biselado cian eléctrico, barra de progreso cian a carmesí, acceso rápido a Jefes Épicos e inicio de sesión rediseñado.",
        ["Launcher v1.5.0: Website Master Cabinet Sign-In & Multi Game Accounts!"] =
            "Launcher v1.5.0: Inicio de Sesión con Gabinete Maestro y Múltiples Cuentas de Juego",
        ["ArenaPvPLauncher v1.5.0 introduces Website Master Cabinet authentication! Register your Cabinet account on the website, create up to 5 in-game accounts from your Cabinet dashboard, and sign in to ArenaPvPLauncher.exe with your Cabinet credentials to install, patch, and play. Returning players can sign in with their existing game login to upgrade automatically!"] =
            "¡ArenaPvPLauncher v1.5.0 incorpora autenticación con Gabinete Maestro! Registra tu Gabinete en el sitio web, crea hasta 5 cuentas de juego e inicia sesión en ArenaPvPLauncher.exe para instalar, parchear y jugar.",
        ["Launcher v1.4.0: 1-Click Full Client Installer + Endgame Epic Bosses!"] =
            "Launcher v1.4.0: Instalador de Cliente Completo en 1 Clic + Jefes Épicos Endgame",
        ["ArenaPvPLauncher v1.4.0 now includes a built-in 1-Click Full H5 Client Installer! New players only need to run ArenaPvPLauncher.exe and click INSTALL CLIENT (resumable high-speed download, optional Fast Install skipping Music/Voice to save 528 MB, automatic extraction & Arena PVP patching). Also live: Raid Curse disabled server-wide, Queen Ant / Core / Orfen upgraded to Lv. 85 contested PvP Arenas, all Epic Raid Boss drops upgraded to S80/S84, new Epic Bosses tracker on the website, and S80/S84 SA Soul Crystals (Buy, Upgrade & Color Exchange) added to the Donation Shop!"] =
            "¡ArenaPvPLauncher v1.4.0 incluye un instalador de Cliente Completo H5 en 1 Clic! (descarga rápida reanudable, Instalación Rápida opcional ahorrando 528 MB, extracción y parcheo automáticos). También activo: Maldición de Raid desactivada, Queen Ant / Core / Orfen en Arenas PvP Nv. 85, drops S80/S84 y Cristales SA S80/S84.",
        ["Arena PVP Now Live Online & New Launcher v1.3.0!"] =
            "¡Arena PVP En Línea y Nuevo Launcher v1.3.0!",
        ["Arena PVP is now live online with low-ping European routing! Launcher v1.3.0 brings a larger 1180x740 window redesigned to match the official website (Obsidian & Gold theme, Pureblood vs Mutant showcase, quick nav links, and the authentic Arena PVP icon). Existing launchers auto-update to v1.3.0 and sync all client files automatically!"] =
            "¡Arena PVP está en línea con enrutamiento europeo de bajo ping! El Launcher v1.3.0 trae una ventana más amplia de 1180x740 y sincroniza todos los archivos del cliente automáticamente.",
        ["Direct 3rd-Class 1+1 Substack (16,744 Combos!) & New Player Starter Pack!"] =
            "Substack 1+1 Directo de 3ra Clase (¡16,744 Combos!) y Paquete Inicial",
        ["New characters now get an automatic 2-step setup popup on first login to choose their Primary & Secondary 3rd Classes directly at Level 1, auto-learning both full skill trees in parallel! Non-Kamael skins keep their visual look with any 2 of 31 non-Kamael 3rd classes, while Kamaels pair strictly same-gender (Doombringer + Male Soul Hound / Trickster + Female Soul Hound, Judicator blocked), unlocking 934 unique 1+1 class builds and 16,744 Visual Skin x Class combinations! Visual skin never affects Pureblood (85/85) vs Mutant (85/80). Every new player also spawns with 50,000 Adena, 2,000 No-Grade Soulshots, 2,000 No-Grade Blessed Spiritshots, 1 Adena No-Grade gear at Mirellas, and FREE buffs via ALT+B!"] =
            "Los personajes nuevos eligen su 3ra Clase Principal y Secundaria directamente en Nivel 1 aprendiendo ambos árboles en paralelo (934 builds únicos, 16,744 combinaciones visuales). Todos inician con 50,000 Adena, 2,000 Soulshots, 2,000 Blessed Spiritshots, equipo No-Grade a 1 Adena en Mirellas y buffs GRATIS en ALT+B.",
        ["Automated PvP Events & Event Manager Marcus Are Live!"] =
            "¡Eventos PvP Automáticos y el Gestor de Eventos Marcus ya están Activos!",
        ["Visit Marcus (Event Manager) in Giran, Aden, Goddard, or Rune to check live status, view the daily schedule, and register for 24/7 PvP Events rotating every 2 hours: Team vs Team (00:00, 06:00, 12:00, 18:00), Capture the Flag (02:00, 08:00, 14:00, 20:00), and Deathmatch (04:00, 10:00, 16:00, 22:00). Entry requires Lv. 76+ and only 2 players to start! Winners receive 2x Giant's Codex, 5,000,000 Adena, and 25x Arena Coins, and every player who finishes the match earns 1x Giant's Codex, 1,500,000 Adena, and 5x Arena Coins!"] =
            "Visita a Marcus en Giran, Aden, Goddard o Rune para ver horarios y registrarte en Eventos PvP 24/7 cada 2 horas: Team vs Team, Capture the Flag y Deathmatch. ¡Solo requiere Nv. 76+ y 2 jugadores para iniciar!",
        ["Major Gameplay, Economy & QoL Update Live!"] =
            "¡Gran Actualización de Jugabilidad, Economía y Calidad de Vida!",
        ["Rates boosted to x50 Adena, x15 Crafting Materials (x5 chance x3 qty), x10 Mob Drop/Spoil & x4 Raid Bosses! Retail H5 buff slots (20+4 DI / 12 D&S) are live with 0-slot Trigger Buffs & Noblesse! Plus: Symbol Maker added to ALT+B Home, Mana Potion 10s clock-sweep cooldown timer, wide modern Arena Buffer (5 presets incl. Archer), 120 Inventory Slots & 0-weight supplies/materials, Direct Auto-Pickup (herbs on ground), 0% tax Cart BuyList GM Shop with huge NG-S discounts, FREE Delevel at Aurelia, and smarter Auto-Farm (range 300-3000)!"] =
            "¡Rates mejorados a x50 Adena, x15 Materiales, x10 Drop/Spoil y x4 Jefes de Raid! Slots de buffs H5 oficiales (20+4 DI / 12 D&S) con Trigger Buffs y Noblesse de 0 slots, Symbol Maker en ALT+B, Arena Buffer moderno, 120 ranuras de inventario, peso 0 y Auto-Farm mejorado.",
        ["New Launcher v1.1.0 Ready to Download!"] =
            "¡Nuevo Launcher v1.1.0 Listo para Descargar!",
        ["ArenaPvPLauncher v1.1.0 is now live! Featuring a compact top Live Server Telemetry bar, 7 dark-fantasy backgrounds that rotate automatically every 10 minutes, and a new-version update notification banner. Existing launchers auto-update or grab v1.1.0 from the Download tab!"] =
            "ArenaPvPLauncher v1.1.0 incluye barra superior de Telemetría en Vivo, fondos rotativos y aviso de nueva versión.",
        ["Pureblood (85/85) vs Mutant (85/80) Substack Rules & Class Swaps!"] =
            "¡Reglas Substack Pureblood (85/85) vs Mutant (85/80) y Cambios de Clase!",
        ["Stack a same-race class for a Pureblood build (Lv. 85 / 85), or a cross-race class for a Mutant build (Primary Lv. 85 / Secondary capped at Lv. 80). Inspector/Judicator is blocked from stacking. Visit Aurelia in Giran, Aden, Goddard, or Rune to add your first sub FREE at Lv. 1, or change your Primary or Secondary class anytime for 100,000 Adena!"] =
            "Apila una clase de la misma raza para un build Pureblood (Nv. 85/85), o de raza cruzada para un build Mutant (Principal Nv. 85 / Secundaria tope Nv. 80). Visita a Aurelia en Giran, Aden, Goddard o Rune para añadir tu sub GRATIS en Nv. 1 o cambiar clase por 100,000 Adena.",
        ["Welcome to Arena PVP (H5)"] =
            "Bienvenido a Arena PVP (H5)",
        ["The server is live! Place ArenaPvPLauncher.exe in your H5 client folder and click PLAY. All new characters spawn in Giran Town Square right beside Aurelia, Seraphina, Mirellas & Fiorella."] =
            "¡El servidor está en línea! Coloca ArenaPvPLauncher.exe en la carpeta de tu cliente H5 y haz clic en JUGAR. Todos los personajes nuevos aparecen en la Plaza de Giran junto a Aurelia, Seraphina, Mirellas y Fiorella.",
    };
}
