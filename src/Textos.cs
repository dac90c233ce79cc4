/*
 * Returns user-interface strings by key in the current Windows UI language. T maps the UI culture
 * to its two-letter language code and picks the table for that code, or the English table if there
 * is none. It then indexes the key. Six tables are present: English, Spanish, Portuguese, French,
 * German and Italian, and each holds the same twenty keys. Regional variants share one table, so
 * es-AR and es-ES both get Spanish, and pt-BR and pt-PT both get Portuguese.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Tachan
{
    // Los textos del menú y de los avisos, en el idioma de Windows. No hay
    // archivos .resx: Tachán se distribuye como un .exe solo.
    static class Textos
    {
        /// <summary>
        /// The culture is read on every call, so a change to the thread's UI culture shows up on
        /// the next lookup. The fallback is only per language, not per key. A key missing from the
        /// chosen table throws KeyNotFoundException, even if English has it. A new key must
        /// therefore be added to all six tables.
        /// </summary>
        public static string T(string clave)
        {
            // For example, "de-AT" gives "de" and "ja-JP" gives "ja". The invariant culture gives
            // "iv", which has no table and so falls back to English.
            string cultura = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Dictionary<string, string> idioma;
            return (Todos.TryGetValue(cultura, out idioma) ? idioma : Todos["en"])[clave];
        }

        /// <summary>
        /// Outer keys must be lowercase two-letter codes, because the default comparer matches them
        /// exactly. A new language needs one entry here with every key the other tables have. The
        /// static initializer runs before the first call to T.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Todos =
            new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                { "vincular", "Link a phone" },
                { "vinculados", "Linked phones" },
                { "desvincular", "Unlink" },
                { "carpeta", "Open folder" },
                { "pegar", "Paste automatically" },
                { "sonido", "Sound" },
                { "inicio", "Start with Windows" },
                { "salir", "Quit" },
                { "escanea", "Scan with your phone" },
                { "red", "Allow on network" },
                { "codigo", "Show code" },
                { "copiar", "Copy" },
                { "abrir", "Open" },
                { "ninguno", "None" },
                { "listo", "Linked" },
                { "firma", "made by Pelvaza" },
                { "buscar", "Check for updates" },
                { "ultima", "You have the latest version" },
                { "actualizando", "Updating…" },
                { "sinred", "Couldn't check. Try again later." },
            },
            ["es"] = new Dictionary<string, string>
            {
                { "vincular", "Vincular un celu" },
                { "vinculados", "Celus vinculados" },
                { "desvincular", "Desvincular" },
                { "carpeta", "Abrir carpeta" },
                { "pegar", "Pegar solo" },
                { "sonido", "Sonido" },
                { "inicio", "Iniciar con Windows" },
                { "salir", "Salir" },
                { "escanea", "Escaneá con el celu" },
                { "red", "Permitir en la red" },
                { "codigo", "Ver código" },
                { "copiar", "Copiar" },
                { "abrir", "Abrir" },
                { "ninguno", "Ninguno" },
                { "listo", "Vinculado" },
                { "firma", "hecho por Pelvaza" },
                { "buscar", "Buscar actualización" },
                { "ultima", "Tenés la última versión" },
                { "actualizando", "Actualizando…" },
                { "sinred", "No se pudo buscar. Probá más tarde." },
            },
            ["pt"] = new Dictionary<string, string>
            {
                { "vincular", "Vincular celular" },
                { "vinculados", "Celulares vinculados" },
                { "desvincular", "Desvincular" },
                { "carpeta", "Abrir pasta" },
                { "pegar", "Colar automaticamente" },
                { "sonido", "Som" },
                { "inicio", "Iniciar com o Windows" },
                { "salir", "Sair" },
                { "escanea", "Escaneie com o celular" },
                { "red", "Permitir na rede" },
                { "codigo", "Ver código" },
                { "copiar", "Copiar" },
                { "abrir", "Abrir" },
                { "ninguno", "Nenhum" },
                { "listo", "Vinculado" },
                { "firma", "feito por Pelvaza" },
                { "buscar", "Procurar atualização" },
                { "ultima", "Você tem a versão mais recente" },
                { "actualizando", "Atualizando…" },
                { "sinred", "Não foi possível procurar. Tente mais tarde." },
            },
            ["fr"] = new Dictionary<string, string>
            {
                { "vincular", "Associer un téléphone" },
                { "vinculados", "Téléphones associés" },
                { "desvincular", "Dissocier" },
                { "carpeta", "Ouvrir le dossier" },
                { "pegar", "Coller automatiquement" },
                { "sonido", "Son" },
                { "inicio", "Lancer avec Windows" },
                { "salir", "Quitter" },
                { "escanea", "Scannez avec le téléphone" },
                { "red", "Autoriser sur le réseau" },
                { "codigo", "Voir le code" },
                { "copiar", "Copier" },
                { "abrir", "Ouvrir" },
                { "ninguno", "Aucun" },
                { "listo", "Associé" },
                { "firma", "fait par Pelvaza" },
                { "buscar", "Rechercher une mise à jour" },
                { "ultima", "Vous avez la dernière version" },
                { "actualizando", "Mise à jour…" },
                { "sinred", "Recherche impossible. Réessayez plus tard." },
            },
            ["de"] = new Dictionary<string, string>
            {
                { "vincular", "Handy verbinden" },
                { "vinculados", "Verbundene Handys" },
                { "desvincular", "Trennen" },
                { "carpeta", "Ordner öffnen" },
                { "pegar", "Automatisch einfügen" },
                { "sonido", "Ton" },
                { "inicio", "Mit Windows starten" },
                { "salir", "Beenden" },
                { "escanea", "Mit dem Handy scannen" },
                { "red", "Im Netzwerk erlauben" },
                { "codigo", "Code anzeigen" },
                { "copiar", "Kopieren" },
                { "abrir", "Öffnen" },
                { "ninguno", "Keine" },
                { "listo", "Verbunden" },
                { "firma", "von Pelvaza" },
                { "buscar", "Nach Updates suchen" },
                { "ultima", "Du hast die neueste Version" },
                { "actualizando", "Wird aktualisiert…" },
                { "sinred", "Suche nicht möglich. Versuch es später." },
            },
            ["it"] = new Dictionary<string, string>
            {
                { "vincular", "Collega un telefono" },
                { "vinculados", "Telefoni collegati" },
                { "desvincular", "Scollega" },
                { "carpeta", "Apri cartella" },
                { "pegar", "Incolla automaticamente" },
                { "sonido", "Suono" },
                { "inicio", "Avvia con Windows" },
                { "salir", "Esci" },
                { "escanea", "Scansiona con il telefono" },
                { "red", "Consenti in rete" },
                { "codigo", "Mostra codice" },
                { "copiar", "Copia" },
                { "abrir", "Apri" },
                { "ninguno", "Nessuno" },
                { "listo", "Collegato" },
                { "firma", "fatto da Pelvaza" },
                { "buscar", "Cerca aggiornamenti" },
                { "ultima", "Hai l'ultima versione" },
                { "actualizando", "Aggiornamento…" },
                { "sinred", "Ricerca non riuscita. Riprova più tardi." },
            },
        };
    }
}
