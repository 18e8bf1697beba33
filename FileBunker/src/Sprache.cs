/*
 * Holds every user-facing text of the program in German and English and returns the version for
 * the current language. Callers pass a key and optional values to T. T looks the key up in Texte,
 * takes the De or En half according to Aktuell, and fills in the {0}, {1} … placeholders. Setzen
 * is the only method that writes Aktuell, and it raises Geaendert afterwards so subscribers can
 * rebuild and call T again. Until Setzen runs, Aktuell is "de". WindowsSprache only suggests a
 * value for Setzen: any UI culture whose two-letter name is "de" (for example de-CH or de-AT)
 * gives "de", and every other culture gives "en". Texte is built once when the type initializes.
 * Because the entries use indexer syntax, a repeated key keeps its last pair instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FileBunker;

/// <summary>
/// Sprache der Oberfläche: Deutsch oder Englisch.
/// </summary>
public static class Sprache
{
    /// <summary>Aktuelle Sprache: "en" oder "de" (alles andere ist Deutsch).</summary>
    public static string Aktuell { get; private set; } = "de";

    /// <summary>Meldung, wenn die Sprache umgeschaltet wird (Seite baut sich neu auf).</summary>
    public static event Action? Geaendert;

    /// <summary>Text zum Schlüssel holen (siehe unten in Texte). Unbekannte Schlüssel kommen unverändert zurück.</summary>
    public static string T(string schluessel, params object[] werte)
    {
        // The lookup is an exact, case-sensitive dictionary match on the key string. A key that
        // differs only in case or spelling falls through to the branch below instead of raising an
        // error.
        if (!Texte.TryGetValue(schluessel, out var paar))
        {
            // An unknown key comes back as-is, and the values passed in are ignored. So
            // T("unbekannt", 3) returns "unbekannt" with no formatting and no exception, and a
            // missing text shows up on screen as its raw key.
            return schluessel;
        }
        // Setzen only ever stores "en" or "de", so this test covers every case. Any value other
        // than "en" selects the German text.
        string vorlage = Aktuell == "en" ? paar.En : paar.De;

        // With no values, the template is returned untouched, and any braces stay literal:
        // T("version") gives "Version {0}". With values, string.Format fills the placeholders
        // using the current culture, not Aktuell, so number and date formatting follow Windows
        // even when the text is English. For example, with Aktuell "en", T("schritt", 2, 5) picks
        // "Step {0} of {1}" and yields "Step 2 of 5". If a template refers to an index beyond the
        // values supplied, such as "schritt" given only one value, string.Format throws a
        // FormatException.
        return werte.Length == 0 ? vorlage : string.Format(vorlage, werte);
    }

    /// <summary>Sprache von Windows: Deutsch, wenn sie es ist, sonst Englisch.</summary>
    public static string WindowsSprache() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

    /// <summary>Sprache setzen. Nur de/en wird angenommen.</summary>
    public static void Setzen(string sprache)
    {
        // Only the exact lowercase string "en" selects English. "EN", "fr", an empty string or
        // null all become "de", so Aktuell never holds anything but these two values. Aktuell is
        // set before the event fires, so handlers that call T already get texts in the new
        // language.
        Aktuell = sprache == "en" ? "en" : "de";
        // The event fires on every call, even when the language did not change, and handlers run
        // synchronously on the caller's thread. With no subscribers, the null-conditional call
        // does nothing. If a handler throws, the exception reaches the caller of Setzen and later
        // handlers are skipped, but Aktuell has already been changed.
        Geaendert?.Invoke();
    }

    // -----------------------------------------------------------------------
    // Die Texte. Einfach alle mit Vorsicht verändern.
    // Zahlen werden mit {0}, {1} … eingesetzt.
    // -----------------------------------------------------------------------
    private static readonly Dictionary<string, (string De, string En)> Texte = new()
    {
        // Kopfzeile
        ["menue"] = ("☰ Menü", "☰ Menu"),
        ["claim"] = ("Deine Daten. Sicher verwahrt.", "Your data. Safely stored."),

        // Startseite (Jobs)
        ["jobs_titel"] = ("Backup-Jobs", "Backup jobs"),
        ["keine_jobs"] = ("Noch keine Backup-Jobs", "No backup jobs yet"),
        ["keine_jobs_text"] = (
            "Mit «Neuer Job» legst du fest, was gesichert wird und wohin: lokale Disk, USB-Disk oder Netzlaufwerk.",
            "Use «New job» to choose what to back up and where: local disk, USB disk or network drive."),
        ["neuer_job"] = ("Neuer Job …", "New job …"),
        ["folgt_bald"] = ("Folgt in der nächsten Version", "Coming in the next version"),

        // Menü
        ["design_dunkel"] = ("Dunkles Design", "Dark design"),
        ["design_hell"] = ("Helles Design", "Light design"),
        ["sprache_menue"] = ("Sprache / Language", "Sprache / Language"),
        ["unterstuetzen_menue"] = ("♥ FileBunker unterstützen …", "♥ Support FileBunker …"),
        ["ueber_menue"] = ("Über FileBunker", "About FileBunker"),

        // Über
        ["ueber_titel"] = ("Über FileBunker", "About FileBunker"),
        ["version"] = ("Version {0}", "Version {0}"),
        ["beschreibung"] = (
            "Sichert deine Dateien verschlüsselt auf lokale Disks, USB-Disks und Netzlaufwerke.",
            "Backs up your files encrypted to local disks, USB disks and network drives."),
        ["unterstuetzen_text"] = (
            "FileBunker ist gratis. Wenn dir die App gefällt, freue ich mich über eine freiwillige Unterstützung.",
            "FileBunker is free. If you like it, a voluntary contribution is appreciated."),
        ["knopf_unterstuetzen"] = ("♥ Unterstützen", "♥ Support"),
        ["schliessen"] = ("Schliessen", "Close"),

        // ---- Sichern (Backup) ----
        ["ergebnis_ok"] = ("{0} Datei(en) gesichert, {1}", "{0} file(s) backed up, {1}"),
        ["ergebnis_warnung"] = ("Fertig mit {0} Warnung(en)", "Finished with {0} warning(s)"),
        ["ergebnis_abgebrochen"] = ("Abgebrochen", "Cancelled"),
        ["ergebnis_fehler"] = ("Fehler beim Sichern", "Backup failed"),
        ["phase_vorbereiten"] = ("Vorbereiten …", "Preparing …"),
        ["phase_dateien"] = ("Dateien sichern …", "Backing up files …"),
        ["phase_hochladen"] = ("Daten ins Ziel schreiben …", "Writing to destination …"),
        ["phase_aufraeumen"] = ("Alte Versionen aufräumen …", "Removing old versions …"),
        ["phase_pruefen"] = ("Prüfen …", "Verifying …"),
        ["phase_fertig"] = ("Fertig", "Done"),

        // ---- Assistent (neuer Job) ----
        ["assistent_titel_neu"] = ("Neuer Backup-Job", "New backup job"),
        ["assistent_titel_bearbeiten"] = ("Backup-Job bearbeiten", "Edit backup job"),
        ["schritt"] = ("Schritt {0} von {1}", "Step {0} of {1}"),
        ["schritt1_titel"] = ("Was soll gesichert werden?", "What should be backed up?"),
        ["job_name"] = ("Name des Jobs", "Job name"),
        ["job_name_beispiel"] = ("z. B. Dokumente und Fotos", "e.g. Documents and photos"),
        ["quellordner"] = ("Ordner", "Folders"),
        ["ordner_hinzufuegen"] = ("Ordner hinzufügen …", "Add folder …"),
        ["entfernen"] = ("Entfernen", "Remove"),
        ["schritt2_titel"] = ("Wohin soll gesichert werden?", "Where should it be backed up to?"),
        ["zielordner"] = ("Zielordner auf interner Disk oder USB-Disk", "Destination folder on internal or USB disk"),
        ["durchsuchen"] = ("Durchsuchen …", "Browse …"),
        ["ziel_hinweis"] = (
            "Tipp: Ein eigener, leerer Ordner pro Job, z. B. E:\\FileBunker\\Dokumente. " +
            "Für die Cloud: einen Ordner wählen, den Google Drive für Desktop oder OneDrive synchronisiert.",
            "Tip: one empty folder per job, e.g. E:\\FileBunker\\Documents. " +
            "For the cloud: pick a folder synced by Google Drive for desktop or OneDrive."),
        ["laufwerk_usb"] = ("Wechseldatenträger (USB) · {0} frei", "Removable drive (USB) · {0} free"),
        ["laufwerk_intern"] = ("Interne Disk · {0} frei", "Internal disk · {0} free"),
        ["laufwerk_netz"] = ("Netzlaufwerk · {0} frei", "Network drive · {0} free"),
        ["schritt3_titel"] = ("Verschlüsselung", "Encryption"),
        ["schritt3_text"] = (
            "Alle Daten im Ziel werden mit diesem Passwort verschlüsselt (AES-256). Ohne Passwort kann " +
            "niemand die Daten lesen, auch du nicht.",
            "All data at the destination is encrypted with this password (AES-256). Without it nobody " +
            "can read the data, not even you."),
        ["passwort"] = ("Passwort", "Password"),
        ["passwort_wiederholen"] = ("Passwort wiederholen", "Repeat password"),
        ["passwort_notiert"] = ("Ich habe das Passwort sicher notiert.", "I have written the password down safely."),
        ["passwort_fest"] = (
            "Das Passwort lässt sich nach dem ersten Backup nicht mehr ändern.",
            "The password cannot be changed after the first backup."),
        ["versionen"] = ("Versionen aufbewahren", "Versions to keep"),
        ["versionen_hinweis"] = (
            "Ältere Versionen werden automatisch gelöscht. 0 = alle behalten.",
            "Older versions are removed automatically. 0 = keep all."),
        ["schritt4_titel"] = ("Wann soll gesichert werden?", "When should it back up?"),
        ["schritt5_titel"] = ("Zusammenfassung", "Summary"),
        ["jetzt_sichern_haken"] = ("Gleich nach dem Speichern sichern", "Back up right after saving"),
        ["zurueck"] = ("Zurück", "Back"),
        ["weiter"] = ("Weiter", "Next"),
        ["speichern"] = ("Speichern", "Save"),
        ["abbrechen"] = ("Abbrechen", "Cancel"),

        // Prüfungen im Assistent
        ["fehler_name"] = ("Bitte einen Namen eingeben.", "Please enter a name."),
        ["fehler_quelle"] = ("Bitte mindestens einen Ordner hinzufügen.", "Please add at least one folder."),
        ["fehler_passwort_falsch"] = (
            "Das Passwort passt nicht zum Archiv im Zielordner.",
            "The password does not match the archive in the destination folder."),
        ["fehler_quelle_fehlt"] = ("Ordner nicht gefunden: {0}", "Folder not found: {0}"),
        ["fehler_ziel"] = ("Bitte einen Zielordner wählen.", "Please choose a destination folder."),
        ["fehler_ziel_in_quelle"] = (
            "Der Zielordner darf nicht in einem gesicherten Ordner liegen.",
            "The destination must not be inside a folder being backed up."),
        ["fehler_ziel_laufwerk"] = (
            "Das Laufwerk {0} ist nicht verfügbar. Ist die USB-Disk eingesteckt?",
            "Drive {0} is not available. Is the USB disk plugged in?"),
        ["fehler_passwort_kurz"] = ("Das Passwort braucht mindestens 8 Zeichen.",
            "The password needs at least 8 characters."),
        ["fehler_passwort_gleich"] = ("Die Passwörter stimmen nicht überein.", "The passwords do not match."),
        ["fehler_passwort_notiert"] = ("Bitte bestätigen, dass du das Passwort notiert hast.",
            "Please confirm that you have written down the password."),
        ["zusammenfassung"] = (
            "Name: {0}\nOrdner: {1}\nZiel: {2}\nVerschlüsselung: AES-256\nVersionen: {3}\nAutomatisch: {4}",
            "Name: {0}\nFolders: {1}\nDestination: {2}\nEncryption: AES-256\nVersions: {3}\nAutomatic: {4}"),
        ["alle"] = ("alle", "all"),

        // ---- Jobs-Seite / Karten ----
        ["bearbeiten"] = ("Bearbeiten …", "Edit …"),
        ["loeschen"] = ("Löschen", "Delete"),
        ["jetzt_sichern"] = ("Jetzt sichern", "Back up now"),
        ["job_ziel"] = ("→ {0}", "→ {0}"),
        ["status_nochnie"] = ("Noch nie gesichert", "Never backed up"),
        ["status_ok"] = ("✔ Gesichert am {0}: {1}", "✔ Backed up on {0}: {1}"),
        ["status_warnung"] = ("⚠ {0}: {1}", "⚠ {0}: {1}"),
        ["status_fehler"] = ("✖ {0}: {1}", "✖ {0}: {1}"),
        ["status_abgebrochen"] = ("■ {0}: abgebrochen", "■ {0}: cancelled"),
        ["laeuft"] = ("{0}: {1}", "{0}: {1}"),
        ["laeuft_details"] = ("{0} · {1} Datei(en) · {2}", "{0} · {1} file(s) · {2}"),
        ["loeschen_frage_titel"] = ("Job löschen?", "Delete job?"),
        ["loeschen_frage"] = (
            "Den Job «{0}» löschen?\n\nDie gesicherten Daten im Zielordner bleiben erhalten. " +
            "Du kannst sie dort von Hand löschen.",
            "Delete the job «{0}»?\n\nThe backed-up data in the destination folder is kept. " +
            "You can delete it there manually."),
        ["ja_loeschen"] = ("Ja, löschen", "Yes, delete"),
        ["schliessen_frage_titel"] = ("Backup läuft", "Backup running"),
        ["schliessen_frage"] = (
            "Ein Backup läuft noch. Abbrechen und FileBunker schliessen?",
            "A backup is still running. Cancel it and close FileBunker?"),
        ["ja_schliessen"] = ("Abbrechen und schliessen", "Cancel and close"),

        // Meldungen (Fenstertitel) nach einem Backup
        ["fertig_ok"] = ("«{0}» gesichert: {1}", "«{0}» backed up: {1}"),
        ["fertig_problem"] = ("«{0}»: {1}", "«{0}»: {1}"),

        // Karten der Zeitleiste (Dashboard)
        ["karte_laeuft"] = ("«{0}» wird gesichert …", "Backing up «{0}» …"),
        ["karte_ok"] = ("✔ «{0}» gesichert", "✔ «{0}» backed up"),
        ["karte_warnung"] = ("⚠ «{0}» gesichert, mit Warnungen", "⚠ «{0}» backed up, with warnings"),
        ["karte_fehler"] = ("✖ «{0}» nicht gesichert", "✖ «{0}» not backed up"),
        ["karte_abgebrochen"] = ("■ «{0}»: abgebrochen", "■ «{0}»: cancelled"),
        ["schliessen"] = ("Schliessen", "Close"),

        // ---- Wiederherstellen (Restore) ----
        ["wiederherstellen"] = ("Wiederherstellen …", "Restore …"),
        ["backup_oeffnen_menue"] = ("Backup öffnen und wiederherstellen …", "Open backup and restore …"),
        ["fehler_kein_archiv"] = (
            "In diesem Ordner liegt kein FileBunker-Backup. Wähle den Ordner, in dem die Datei " +
            "«filebunker.json» liegt.",
            "This folder contains no FileBunker backup. Choose the folder that contains the file " +
            "«filebunker.json»."),
        ["fehler_ziel_weg"] = (
            "Der Ordner mit dem Backup ist nicht erreichbar. Ist die USB-Disk eingesteckt?",
            "The backup folder cannot be reached. Is the USB disk plugged in?"),
        ["fehler_beschaedigt"] = ("Das Backup ist beschädigt: {0}", "The backup is damaged: {0}"),
        ["baum_dateien"] = ("{0} Datei(en)", "{0} file(s)"),
        ["wh_fenster_titel"] = ("Wiederherstellen – {0}", "Restore – {0}"),
        ["wh_titel"] = ("Dateien wiederherstellen: {0}", "Restore files: {0}"),
        ["wh_version"] = ("Stand vom", "Backup from"),
        ["wh_neueste"] = ("{0}   (neuester Stand)", "{0}   (latest)"),
        ["wh_laden"] = ("Backup wird gelesen …", "Reading backup …"),
        ["wh_keine_versionen"] = ("In diesem Backup gibt es noch keinen gesicherten Stand.",
            "This backup contains no saved state yet."),
        ["wh_version_info"] = ("Dieser Stand enthält {0} Datei(en), {1}.",
            "This backup contains {0} file(s), {1}."),
        ["wh_version_warnungen"] = ("{0} Datei(en) konnten damals nicht gesichert werden",
            "{0} file(s) could not be backed up at the time"),
        ["wh_nichts_gewaehlt"] = ("Hake an, was du zurückholen willst.", "Tick what you want to restore."),
        ["wh_gewaehlt"] = ("Ausgewählt: {0} Datei(en), {1}", "Selected: {0} file(s), {1}"),
        ["wh_wohin"] = ("Wiederherstellen nach", "Restore to"),
        ["wh_original"] = ("Ursprünglicher Ort", "Original location"),
        ["wh_anderer"] = ("Anderer Ordner:", "Other folder:"),
        ["wh_vorhanden"] = ("Wenn eine Datei schon existiert:", "If a file already exists:"),
        ["wh_umbenennen"] = ("Beide behalten (neue umbenennen)", "Keep both (rename restored file)"),
        ["wh_ersetzen"] = ("Ersetzen", "Replace"),
        ["wh_ueberspringen"] = ("Überspringen", "Skip"),
        ["wh_zusatz"] = ("wiederhergestellt", "restored"),
        ["wh_start"] = ("Wiederherstellen", "Restore"),
        ["wh_fehler_ordner"] = ("Bitte einen Ordner wählen.", "Please choose a folder."),
        ["wh_ersetzen_titel"] = ("Dateien ersetzen?", "Replace files?"),
        ["wh_ersetzen_frage"] = (
            "Vorhandene Dateien am ursprünglichen Ort werden durch den gesicherten Stand ersetzt. " +
            "Das lässt sich nicht rückgängig machen.\n\nFortfahren?",
            "Existing files at the original location will be replaced by the backed-up version. " +
            "This cannot be undone.\n\nContinue?"),
        ["wh_ja_ersetzen"] = ("Ja, ersetzen", "Yes, replace"),
        ["wh_laeuft"] = ("Wird wiederhergestellt …", "Restoring …"),
        ["wh_laeuft_details"] = ("Wird wiederhergestellt: {0} von {1} Datei(en) · {2}",
            "Restoring: {0} of {1} file(s) · {2}"),
        ["wh_fertig"] = ("✔ Fertig: {0} Datei(en) wiederhergestellt, {1} schon vorhanden.",
            "✔ Done: {0} file(s) restored, {1} already present."),
        ["wh_fertig_fehler"] = ("⚠ {0} Datei(en) wiederhergestellt, {1} Fehler. Zum Beispiel: {2}",
            "⚠ {0} file(s) restored, {1} error(s). For example: {2}"),
        ["wh_karte_details"] = ("{0} von {1} Datei(en) · {2}", "{0} of {1} file(s) · {2}"),
        ["wh_karte_fertig"] = ("Wiederherstellen abgeschlossen", "Restore complete"),
        ["wh_karte_fertig_text"] = ("{0} Datei(en) wiederhergestellt, {1} schon vorhanden.",
            "{0} file(s) restored, {1} already present."),
        ["wh_karte_fehler"] = ("Fertig, aber mit Fehlern", "Done, but with errors"),
        ["wh_karte_fehler_text"] = ("{0} Datei(en) wiederhergestellt, {1} Fehler.\nZum Beispiel: {2}",
            "{0} file(s) restored, {1} error(s).\nFor example: {2}"),
        ["wh_karte_misslungen"] = ("Wiederherstellen fehlgeschlagen", "Restore failed"),
        ["wh_nach"] = ("Nach: {0}", "To: {0}"),
        ["wh_weitere"] = ("Weitere Dateien wählen", "Choose more files"),
        ["wh_ordner_oeffnen"] = ("Ordner öffnen", "Open folder"),
        ["oeffnen_titel"] = ("Backup öffnen", "Open backup"),
        ["oeffnen_text"] = (
            "Damit holst du Dateien aus einem Backup zurück, für das es hier keinen Job gibt, " +
            "zum Beispiel auf einem neuen PC.",
            "Use this to restore files from a backup that has no job here, for example on a new PC."),
        ["oeffnen_ordner"] = ("Ordner mit dem Backup", "Backup folder"),
        ["oeffnen_knopf"] = ("Öffnen", "Open"),
        ["oeffnen_fehler_ordner"] = ("Bitte den Ordner mit dem Backup wählen.",
            "Please choose the backup folder."),
        ["oeffnen_fehler_passwort"] = ("Bitte das Passwort des Backups eingeben.",
            "Please enter the backup password."),

        // ---- Automatisch sichern ----
        ["auto_haken"] = ("Automatisch sichern", "Back up automatically"),
        ["auto_tage"] = ("An diesen Tagen", "On these days"),
        ["auto_zeit"] = ("Um", "At"),
        ["tage_kurz"] = ("Mo,Di,Mi,Do,Fr,Sa,So", "Mon,Tue,Wed,Thu,Fri,Sat,Sun"),
        ["auto_hinweis"] = (
            "War der PC zur geplanten Zeit aus, holt FileBunker die Sicherung beim nächsten Start " +
            "nach. Automatische Sicherungen laufen, solange FileBunker im Infobereich (neben der " +
            "Uhr) aktiv ist.",
            "If the PC was off at the planned time, FileBunker catches up at the next start. " +
            "Automatic backups run while FileBunker is active in the notification area (next to " +
            "the clock)."),
        ["autostart_haken"] = ("FileBunker mit Windows starten (empfohlen)",
            "Start FileBunker with Windows (recommended)"),
        ["fehler_keine_tage"] = ("Bitte mindestens einen Tag wählen.", "Please choose at least one day."),
        ["plan_aus"] = ("nur von Hand", "manual only"),
        ["plan_taeglich"] = ("täglich um {0}", "daily at {0}"),
        ["plan_tage"] = ("{0} um {1}", "{0} at {1}"),
        ["plan_zeile"] = ("⏱ Automatisch {0} · nächste Sicherung {1}", "⏱ Automatic {0} · next backup {1}"),
        ["plan_zeile_aus"] = ("Automatisch: aus, nur von Hand", "Automatic: off, manual only"),
        ["plan_faellig"] = ("⏱ Automatisch {0} · wird nachgeholt", "⏱ Automatic {0} · catching up"),
        ["einstecken_haken"] = ("Sichern, sobald die USB-Disk eingesteckt wird",
            "Back up as soon as the USB disk is plugged in"),
        ["einstecken_hinweis"] = (
            "FileBunker erkennt die Disk am Backup, auch unter einem anderen Laufwerksbuchstaben. " +
            "Höchstens einmal pro Stunde.",
            "FileBunker recognises the disk by its backup, even under another drive letter. " +
            "At most once per hour."),
        ["plan_und_einstecken"] = (" und beim Einstecken der USB-Disk", " and when the USB disk is plugged in"),
        ["plan_nur_einstecken"] = ("⏏ Sichert, sobald die USB-Disk eingesteckt wird",
            "⏏ Backs up when the USB disk is plugged in"),
        ["plan_wartet_disk"] = ("⏱ Automatisch {0} · wartet auf die Disk", "⏱ Automatic {0} · waiting for the disk"),
        ["plan_einstecken_zusatz"] = (" · auch beim Einstecken", " · also when plugged in"),

        // ---- E-Mail bei Fehlern ----
        ["menue_mail"] = ("E-Mail bei Fehlern …", "E-mail on errors …"),
        ["mail_titel"] = ("E-Mail bei Fehlern", "E-mail on errors"),
        ["mail_text"] = (
            "FileBunker schickt dir eine E-Mail, wenn ein automatisches Backup fehlschlägt. " +
            "Dafür braucht es die Zugangsdaten deines Mailkontos (Postausgang, SMTP).",
            "FileBunker sends you an e-mail when an automatic backup fails. This needs the login " +
            "of your mail account (outgoing server, SMTP)."),
        ["mail_aktiv"] = ("E-Mail senden, wenn ein automatisches Backup fehlschlägt",
            "Send an e-mail when an automatic backup fails"),
        ["mail_warnungen"] = ("Auch bei Warnungen (z. B. gesperrte Dateien)",
            "Also on warnings (e.g. locked files)"),
        ["mail_an"] = ("Empfänger", "Recipient"),
        ["mail_anbieter"] = ("Mailkonto bei", "Mail account at"),
        ["mail_andere"] = ("Anderer Anbieter", "Other provider"),
        ["mail_server"] = ("Server (SMTP)", "Server (SMTP)"),
        ["mail_port"] = ("Port", "Port"),
        ["mail_sicherheit"] = ("Verschlüsselung", "Encryption"),
        ["mail_starttls"] = ("STARTTLS (meist Port 587)", "STARTTLS (usually port 587)"),
        ["mail_ssl"] = ("SSL/TLS (meist Port 465)", "SSL/TLS (usually port 465)"),
        ["mail_keine"] = ("Keine (nur im eigenen Netz)", "None (local network only)"),
        ["mail_benutzer"] = ("Benutzername", "User name"),
        ["mail_passwort"] = ("Passwort", "Password"),
        ["mail_gmail_hinweis"] = (
            "Gmail: Hier gehört ein App-Passwort hin, nicht dein normales Google-Passwort.",
            "Gmail: use an app password here, not your normal Google password."),
        ["mail_app_passwort"] = ("App-Passwort erstellen …", "Create app password …"),
        ["mail_test"] = ("Test-E-Mail senden", "Send test e-mail"),
        ["mail_test_laeuft"] = ("Wird gesendet …", "Sending …"),
        ["mail_test_ok"] = ("✔ Test-E-Mail verschickt. Schau in deinem Posteingang nach.",
            "✔ Test e-mail sent. Check your inbox."),
        ["mail_test_betreff"] = ("FileBunker: Test-E-Mail von {0}", "FileBunker: test e-mail from {0}"),
        ["mail_test_text"] = (
            "Diese E-Mail kommt von FileBunker auf dem PC {0}.\r\n" +
            "Die Einstellungen stimmen: Wenn ein automatisches Backup fehlschlägt, bekommst du hier Bescheid.",
            "This e-mail comes from FileBunker on the PC {0}.\r\n" +
            "The settings work: if an automatic backup fails, you will be notified here."),
        ["mail_fehler_an"] = ("Bitte eine gültige Empfänger-Adresse eingeben.", "Please enter a valid recipient address."),
        ["mail_fehler_server_leer"] = ("Bitte den Postausgangsserver eingeben.",
            "Please enter the outgoing server."),
        ["mail_fehler_anmeldung"] = ("Der Mailserver hat die Anmeldung abgelehnt. Stimmen Benutzername " +
            "und Passwort? Bei Gmail braucht es ein App-Passwort.",
            "The mail server rejected the login. Are user name and password correct? Gmail needs an app password."),
        ["mail_fehler_server"] = ("Der Mailserver meldet: {0}", "The mail server says: {0}"),
        ["mail_fehler_verbindung"] = ("Keine Verbindung zu {0}, Port {1}. Stimmen Server, Port und " +
            "Verschlüsselung? Gibt es Internet?",
            "No connection to {0}, port {1}. Are server, port and encryption correct? Is there internet?"),
        ["mail_betreff_fehler"] = ("FileBunker: Backup «{0}» fehlgeschlagen ({1})",
            "FileBunker: backup «{0}» failed ({1})"),
        ["mail_betreff_warnung"] = ("FileBunker: Backup «{0}» mit Warnungen ({1})",
            "FileBunker: backup «{0}» finished with warnings ({1})"),
        ["mail_text_fehler"] = ("Das automatische Backup «{0}» ist fehlgeschlagen.",
            "The automatic backup «{0}» failed."),
        ["mail_text_warnung"] = ("Das automatische Backup «{0}» ist mit Warnungen fertig geworden.",
            "The automatic backup «{0}» finished with warnings."),
        ["mail_zeile_pc"] = ("PC: {0}", "PC: {0}"),
        ["mail_zeile_zeit"] = ("Zeit: {0}", "Time: {0}"),
        ["mail_zeile_ziel"] = ("Ziel: {0}", "Destination: {0}"),
        ["mail_zeile_meldung"] = ("Meldung: {0}", "Message: {0}"),
        ["mail_details"] = ("Einzelheiten:", "Details:"),
        ["mail_nicht_gesendet"] = ("E-Mail konnte nicht gesendet werden: {0}", "E-mail could not be sent: {0}"),

        // ---- Lizenzen ----
        ["lizenzen_knopf"] = ("Lizenzen …", "Licences …"),
        ["lizenzen_titel"] = ("Verwendete Bausteine und Lizenzen", "Components and licences"),

        // ---- Einstellungen mitnehmen (auf neuen PC) ----
        ["menue_export"] = ("Einstellungen sichern …", "Save settings …"),
        ["menue_import"] = ("Einstellungen laden …", "Load settings …"),
        ["umzug_export_titel"] = ("Einstellungen sichern", "Save settings"),
        ["umzug_import_titel"] = ("Einstellungen laden", "Load settings"),
        ["umzug_export_text"] = (
            "Sichert alle Jobs mit ihren Backup-Passwörtern und die E-Mail-Einstellungen in eine " +
            "Datei. Damit richtest du FileBunker auf einem neuen PC in einer Minute wieder ein.",
            "Saves all jobs with their backup passwords and the e-mail settings to a file. Use it " +
            "to set up FileBunker on a new PC in a minute."),
        ["umzug_import_text"] = (
            "Lädt Jobs und Einstellungen aus einer gesicherten Datei. Jobs, die es hier schon gibt, " +
            "werden ersetzt. Die Backups selbst bleiben unverändert.",
            "Loads jobs and settings from a saved file. Jobs that already exist here are replaced. " +
            "The backups themselves stay unchanged."),
        ["umzug_export_hinweis"] = (
            "Die Datei enthält deine Backup-Passwörter und wird darum mit diesem Passwort " +
            "verschlüsselt. Bewahre sie nicht auf der gleichen Disk wie die Backups auf, z. B. auf " +
            "einem USB-Stick oder in der Cloud.",
            "The file contains your backup passwords and is therefore encrypted with this password. " +
            "Do not keep it on the same disk as the backups, e.g. on a USB stick or in the cloud."),
        ["umzug_datei"] = ("Datei", "File"),
        ["umzug_dateityp"] = ("FileBunker-Einstellungen", "FileBunker settings"),
        ["umzug_export_knopf"] = ("Sichern", "Save"),
        ["umzug_import_knopf"] = ("Laden", "Load"),
        ["umzug_export_ok"] = ("Einstellungen gesichert.{0}", "Settings saved.{0}"),
        ["umzug_import_ok"] = ("{0} Job(s) geladen.", "{0} job(s) loaded."),
        ["umzug_fehler_keine_datei"] = ("Bitte eine Datei wählen.", "Please choose a file."),
        ["umzug_fehler_datei"] = ("Das ist keine FileBunker-Einstellungsdatei, oder sie ist beschädigt.",
            "This is not a FileBunker settings file, or it is damaged."),
        ["umzug_fehler_passwort"] = ("Das Passwort passt nicht zu dieser Datei.", "The password does not match this file."),
        ["umzug_fehler_schreiben"] = ("Die Datei konnte nicht geschrieben werden: {0}",
            "The file could not be written: {0}"),
        ["umzug_laeuft"] = ("Bitte warten, bis das Backup fertig ist.", "Please wait until the backup has finished."),

        // ---- Willkommensseite beim ersten Start ----
        ["willkommen_titel"] = ("Willkommen bei FileBunker", "Welcome to FileBunker"),
        ["willkommen_text"] = (
            "FileBunker sichert deine Ordner verschlüsselt auf eine Disk, eine USB-Disk oder in " +
            "einen Cloud-Ordner. So geht es:",
            "FileBunker backs up your folders encrypted to a disk, a USB disk or a cloud folder. " +
            "Here is how:"),
        ["willkommen_schritt1"] = ("Einen Job anlegen: welche Ordner, wohin, wann.",
            "Create a job: which folders, where to, when."),
        ["willkommen_schritt2"] = (
            "Das Passwort sicher notieren. Ohne Passwort kann niemand die Daten zurückholen, auch FileBunker nicht.",
            "Write the password down safely. Without it nobody can restore the data, not even FileBunker."),
        ["willkommen_schritt3"] = ("Ab und zu «Wiederherstellen …» ausprobieren. Ein Backup ist erst gut, " +
            "wenn das Zurückholen klappt.",
            "Try «Restore …» now and then. A backup is only good once restoring works."),
        ["willkommen_haftung"] = (
            "FileBunker ist gratis und wird ohne Gewähr bereitgestellt. dalvonex software haftet nicht " +
            "für Datenverlust. Prüfe deine Backups regelmässig.",
            "FileBunker is free and provided without warranty. dalvonex software is not liable for data " +
            "loss. Check your backups regularly."),
        ["willkommen_spaeter"] = ("Später", "Later"),
        ["willkommen_job"] = ("Ersten Job anlegen", "Create first job"),

        // ---- Infobereich (Systemleiste) ----
        ["menue_autostart"] = ("Mit Windows starten", "Start with Windows"),
        ["menue_beenden"] = ("FileBunker beenden", "Quit FileBunker"),
        ["tray_oeffnen"] = ("FileBunker öffnen", "Open FileBunker"),
        ["tray_bereit"] = ("FileBunker – bereit", "FileBunker – ready"),
        ["tray_laeuft"] = ("FileBunker – sichert «{0}»", "FileBunker – backing up «{0}»"),
        ["tray_problem"] = ("FileBunker – Problem bei «{0}»", "FileBunker – problem with «{0}»"),
        ["meldung_fehler_titel"] = ("Backup «{0}» fehlgeschlagen", "Backup «{0}» failed"),
        ["meldung_warnung_titel"] = ("Backup «{0}» mit Warnungen", "Backup «{0}» finished with warnings"),
        ["meldung_infobereich_titel"] = ("FileBunker läuft weiter", "FileBunker keeps running"),
        ["meldung_infobereich"] = (
            "Automatische Backups laufen im Hintergrund weiter. Das Symbol findest du im Infobereich " +
            "neben der Uhr. Ganz beenden: ☰ Menü → FileBunker beenden.",
            "Automatic backups keep running in the background. You find the icon in the notification " +
            "area next to the clock. To quit: ☰ Menu → Quit FileBunker."),
        ["meldung_oeffnen"] = ("Öffnen", "Open"),
        ["beenden_frage"] = ("Ein Backup läuft noch. Abbrechen und FileBunker beenden?",
            "A backup is still running. Cancel it and quit FileBunker?"),
        ["ja_beenden"] = ("Abbrechen und beenden", "Cancel and quit"),

        // ---- Ausnahmen ----
        ["ausnahmen_knopf"] = ("Ausnahmen …", "Exclusions …"),
        ["ausnahmen_anzahl"] = ("{0} Ausnahmen", "{0} exclusions"),
        ["ausnahmen_titel"] = ("Was soll ausgelassen werden?", "What should be skipped?"),
        ["ausnahmen_text"] = ("Eine Regel pro Zeile. Passende Dateien und Ordner werden nicht gesichert.",
            "One rule per line. Matching files and folders are not backed up."),
        ["ausnahmen_beispiele"] = (
            "Beispiele: «*.tmp» alle .tmp-Dateien · «node_modules» jeder Ordner mit diesem Namen · " +
            "«AppData/Local/Temp» genau dieser Pfad in der Quelle · «*» beliebige Zeichen, «?» ein Zeichen.",
            "Examples: «*.tmp» all .tmp files · «node_modules» every folder with this name · " +
            "«AppData/Local/Temp» exactly this path inside the source · «*» any characters, «?» one character."),
        ["ausnahmen_vorschlaege"] = ("Vorschläge einfügen", "Insert suggestions"),
        ["uebernehmen"] = ("Übernehmen", "Apply"),
        ["zusammenfassung_ausnahmen"] = ("Ausnahmen: {0}", "Exclusions: {0}"),
        ["mehr"] = ("Mehr", "More"),

        // ---- Backup prüfen ----
        ["pruefen_menue"] = ("Backup prüfen …", "Verify backup …"),
        ["pruefen_fenster_titel"] = ("Backup prüfen – {0}", "Verify backup – {0}"),
        ["pruefen_titel"] = ("Backup «{0}» prüfen", "Verify backup «{0}»"),
        ["pruefen_text"] = (
            "FileBunker liest jetzt das ganze Backup, entschlüsselt jeden Block und vergleicht ihn mit " +
            "seiner Prüfsumme. So zeigt sich ein Schaden auf der Disk, bevor du die Daten brauchst. " +
            "Bei grossen Backups dauert das eine Weile.",
            "FileBunker now reads the whole backup, decrypts every block and compares it with its " +
            "checksum. This reveals damage on the disk before you need the data. Large backups take a while."),
        ["pruefen_laeuft"] = ("Paket {0} von {1} · {2} von {3}", "Pack {0} of {1} · {2} of {3}"),
        ["pruefen_ok"] = ("✓ Alles in Ordnung. {0} Pakete und {1} Blöcke geprüft.",
            "✓ All good. {0} packs and {1} blocks verified."),
        ["pruefen_fehler"] = ("Probleme gefunden: {0}. Sichere den Job am besten zusätzlich auf eine " +
            "andere Disk.", "Problems found: {0}. Best also back up this job to another disk."),

        // ---- Verlauf ----
        ["verlauf_menue"] = ("Verlauf …", "History …"),
        ["verlauf_fenster_titel"] = ("Verlauf – {0}", "History – {0}"),
        ["verlauf_titel"] = ("Verlauf von «{0}»", "History of «{0}»"),
        ["verlauf_zeit"] = ("Gestartet", "Started"),
        ["verlauf_dauer"] = ("Dauer", "Duration"),
        ["verlauf_ergebnis"] = ("Ergebnis", "Result"),
        ["verlauf_dateien"] = ("Dateien", "Files"),
        ["verlauf_groesse"] = ("Grösse", "Size"),
        ["verlauf_neu"] = ("Neu", "New"),
        ["verlauf_leer"] = ("Noch keine Sicherung aufgezeichnet.", "No backup recorded yet."),
        ["verlauf_summe"] = (
            "{0} Backups · {1} erfolgreich · {2} mit Problemen · im Schnitt {3} · " +
            "{4} Wiederherstellungen · ⏱ = automatisch",
            "{0} backups · {1} successful · {2} with problems · average {3} · {4} restores · ⏱ = automatic"),
        ["verlauf_wh_ok"] = ("Wiederhergestellt: {0} Datei(en)", "Restored: {0} file(s)"),
        ["verlauf_wh_fehler"] = ("Wiederhergestellt: {0} Datei(en), {1} Fehler", "Restored: {0} file(s), {1} error(s)"),
        ["verlauf_wh_abgebrochen"] = ("Wiederherstellung abgebrochen", "Restore cancelled"),
        ["verlauf_wh_misslungen"] = ("Wiederherstellung misslungen: {0}", "Restore failed: {0}"),
        ["grafik_titel"] = ("Übersicht", "Overview"),
        ["grafik_zeitraum"] = ("letzte {0} Tage · {1} Backups, {2} Wiederherstellungen", "last {0} days · {1} backups, {2} restores"),
        ["grafik_ok"] = ("Backup erfolgreich", "Backup successful"),
        ["grafik_warnung"] = ("mit Warnungen", "with warnings"),
        ["grafik_fehler"] = ("Fehler", "Error"),
        ["grafik_wh"] = ("Wiederherstellung", "Restore"),
        ["grafik_hoehe"] = ("Höhe = neu gesicherte Daten", "Height = newly backed up data"),
        ["grafik_tag_backup"] = ("{0} Backup(s), neu {1}", "{0} backup(s), {1} new"),
        ["grafik_tag_wh"] = ("{0} Wiederherstellung(en), {1} Datei(en)", "{0} restore(s), {1} file(s)"),
        ["grafik_klick"] = ("Klicken für den ganzen Verlauf", "Click for the full history"),
        ["grafik_tag_leer"] = ("kein Backup", "no backup"),

        // ---- Suche ----
        ["suche_platzhalter"] = ("🔍 Datei suchen, Enter", "🔍 Find file, Enter"),
        ["suche_laeuft"] = ("Suche «{0}» in allen Versionen …", "Searching «{0}» in all versions …"),
        ["suche_nichts"] = ("Keine Datei mit «{0}» im Namen gefunden.", "No file with «{0}» in its name found."),
        ["suche_treffer"] = ("{0} Treffer. Anklicken, um die Datei zu wählen.",
            "{0} results. Click to select the file."),
        ["suche_treffer_viele"] = ("Die ersten {0} Treffer. Genauer suchen für weniger.",
            "The first {0} results. Search more precisely for fewer."),
        ["suche_info"] = ("geändert {0} · {1} · in {2} Versionen, neueste: {3}",
            "modified {0} · {1} · in {2} versions, newest: {3}"),

        // ---- Updates ----
        ["menue_updates"] = ("Nach Updates suchen …", "Check for updates …"),
        ["menue_updates_auto"] = ("Täglich nach Updates suchen", "Check for updates daily"),
        ["update_knopf"] = ("Neue Version {0} ↗", "New version {0} ↗"),
        ["update_aktuell"] = ("Du hast die neuste Version ({0}).", "You have the latest version ({0})."),
        ["update_neu"] = (
            "FileBunker {0} ist da. Du hast {1}.\nDas Setup installiert die neue Version einfach über " +
            "die alte. Jobs und Einstellungen bleiben erhalten.",
            "FileBunker {0} is available. You have {1}.\nThe setup simply installs the new version " +
            "over the old one. Jobs and settings are kept."),
        ["update_herunterladen"] = ("Zur Download-Seite", "Go to download page"),
        ["update_fehler"] = ("dalvonex.ch ist gerade nicht erreichbar. Versuch es später nochmals.\n\n{0}",
            "dalvonex.ch cannot be reached right now. Please try again later.\n\n{0}"),
        ["aufbewahrung"] = ("Welche Versionen aufbewahren?", "Which versions to keep?"),
        ["aufbewahrung_staffel"] = ("Gestaffelt: jede Version der letzten", "Staggered: every version of the last"),
        ["aufbewahrung_alle_tage"] = ("Tage, danach je die neuste der letzten", "days, then the newest of the last"),
        ["tage"] = ("Tage", "days"),
        ["wochen"] = ("Wochen", "weeks"),
        ["monate"] = ("Monate", "months"),
        ["jahre"] = ("Jahre", "years"),
        ["aufbewahrung_anzahl"] = ("Einfach: die neusten", "Simple: the newest"),
        ["aufbewahrung_anzahl_text"] = ("Versionen (0 = alle)", "versions (0 = all)"),
        ["aufbewahrung_hinweis"] = (
            "Gestaffelt reicht weit zurück und braucht wenig Platz: z. B. alles der letzten 2 Tage, " +
            "jeder Tag der letzten Woche, jeder Monat des letzten Jahres. Die neuste Version bleibt immer.",
            "Staggered reaches far back and needs little space: e.g. everything of the last 2 days, " +
            "every day of the last week, every month of the last year. The newest version is always kept."),
        ["staffel_alle_tage"] = ("alle der letzten {0} Tage", "all of the last {0} days"),
        ["staffel_tage"] = ("{0} tägliche", "{0} daily"),
        ["staffel_wochen"] = ("{0} wöchentliche", "{0} weekly"),
        ["staffel_monate"] = ("{0} monatliche", "{0} monthly"),
        ["staffel_jahre"] = ("{0} jährliche", "{0} yearly"),
        ["staffel_nur_neuste"] = ("nur die neuste", "only the newest"),
        ["ergebnis_schatten"] = (" ({0} gesperrte aus der Schattenkopie)", " ({0} locked from the shadow copy)"),

        // ---- gesperrte Dateien ----
        ["menue_schatten"] = ("Gesperrte Dateien sichern …", "Back up locked files …"),
        ["schatten_titel"] = ("Gesperrte Dateien sichern", "Back up locked files"),
        ["schatten_text"] = (
            "Manche Programme sperren ihre Dateien, solange sie laufen, z. B. Outlook (PST-Dateien) " +
            "oder Datenbanken. Solche Dateien kann FileBunker normalerweise nicht lesen. Mit einer " +
            "Schattenkopie von Windows geht es trotzdem: Windows friert dafür kurz einen Stand des " +
            "Laufwerks ein.\n\nSchattenkopien brauchen Adminrechte. Darum richtet FileBunker einmalig " +
            "einen kleinen Hilfsdienst ein. Windows fragt dabei nach deinem Einverständnis.",
            "Some programs lock their files while running, e.g. Outlook (PST files) or databases. " +
            "FileBunker normally cannot read such files. A Windows shadow copy makes it possible: " +
            "Windows briefly freezes a state of the drive.\n\nShadow copies need administrator " +
            "rights. That is why FileBunker sets up a small helper service once. Windows asks for " +
            "your consent."),
        ["schatten_hinweis"] = (
            "Der Dienst «FileBunker Schattenkopie» kann nur Schattenkopien erstellen und löscht sie " +
            "nach jedem Backup wieder. Die Dateien liest FileBunker weiterhin mit deinen eigenen " +
            "Rechten. Funktioniert für interne Disks und USB-Disks mit NTFS, nicht für Netzlaufwerke.",
            "The «FileBunker Schattenkopie» service can only create shadow copies and deletes them " +
            "after every backup. FileBunker still reads the files with your own rights. Works for " +
            "internal disks and NTFS USB disks, not for network drives."),
        ["schatten_status_an"] = ("✓ Eingerichtet. Gesperrte Dateien werden automatisch aus einer " +
            "Schattenkopie gesichert.", "✓ Set up. Locked files are backed up from a shadow copy automatically."),
        ["schatten_status_aus"] = ("Noch nicht eingerichtet. Gesperrte Dateien werden übersprungen und " +
            "als Warnung gemeldet.", "Not set up yet. Locked files are skipped and reported as a warning."),
        ["schatten_einrichten"] = ("Einrichten (Adminrechte) …", "Set up (admin rights) …"),
        ["schatten_entfernen"] = ("Dienst entfernen …", "Remove service …"),
        ["schatten_bitte_warten"] = ("Bitte bestätige die Frage von Windows …", "Please confirm the Windows prompt …"),
        ["schatten_nicht_geklappt"] = ("Hat nicht geklappt. Wurde die Frage von Windows mit «Ja» " +
            "bestätigt? Details: C:\\Program Files\\FileBunker\\Schattenkopie-Dienst\\dienst.log",
            "Did not work. Did you confirm the Windows prompt with «Yes»? Details: " +
            "C:\\Program Files\\FileBunker\\Schattenkopie-Dienst\\dienst.log"),
        ["schatten_nur_windows"] = ("Schattenkopien gibt es nur unter Windows.", "Shadow copies exist only on Windows."),
        ["schatten_fehler"] = ("Schattenkopie für {0} nicht möglich: {1}", "Shadow copy of {0} not possible: {1}"),
        ["schatten_kein_dienst"] = ("Schattenkopie-Dienst antwortet nicht ({0}). Gesperrte Dateien " +
            "wurden übersprungen.", "Shadow copy service does not answer ({0}). Locked files were skipped."),
        ["schatten_tipp"] = ("Tipp: Gesperrte Dateien kann FileBunker über eine Schattenkopie sichern. " +
            "☰ Menü → Gesperrte Dateien sichern …",
            "Tip: FileBunker can back up locked files using a shadow copy. ☰ Menu → Back up locked files …"),

        // ---- Sync (Spiegeln) ----
        ["jobs_titel_alle"] = ("Jobs", "Jobs"),
        ["assistent_titel_neu_job"] = ("Neuer Job", "New job"),
        ["assistent_titel_neu_sync"] = ("Neuer Sync-Job", "New sync job"),
        ["assistent_titel_bearbeiten_sync"] = ("Sync-Job bearbeiten", "Edit sync job"),
        ["schritt_art_titel"] = ("Was soll der Job tun?", "What should the job do?"),
        ["art_backup"] = ("Backup", "Backup"),
        ["art_backup_text"] = ("Verschlüsselt und mit Versionen sichern. Ältere Stände lassen sich wiederherstellen.",
            "Back up encrypted and with versions. Older states can be restored."),
        ["art_sync"] = ("Sync (Spiegeln)", "Sync (mirror)"),
        ["art_sync_text"] = ("Ordner A als normale Kopie nach B spiegeln. Die Dateien in B lassen sich direkt öffnen.",
            "Mirror folder A to B as a normal copy. The files in B can be opened directly."),
        ["art_tipp"] = ("Sync ersetzt kein Backup: Fehler in A landen auch in B.|Für wichtige Daten " +
            "darum immer zusätzlich ein Backup einrichten.",
            "Sync is no backup: mistakes in A also reach B.|So always set up a backup for important data as well."),
        ["sync_schritt1_titel"] = ("Welche Ordner?", "Which folders?"),
        ["sync_schritt2_titel"] = ("Wenn in A etwas gelöscht wird", "When something is deleted in A"),
        ["sync_schritt3_titel"] = ("Wann wird gespiegelt?", "When to mirror?"),
        ["sync_quelle"] = ("Quelle (A)", "Source (A)"),
        ["sync_ziel"] = ("Ziel (B)", "Destination (B)"),
        ["sync_pfeil"] = ("↓ wird gespiegelt nach", "↓ is mirrored to"),
        ["sync_ziel_hinweis"] = (
            "B erhält eine normale Kopie von A, ohne Verschlüsselung und ohne alte Versionen.|" +
            "B darf auf einer Disk, einer USB-Disk oder im Netzwerk liegen.|" +
            "Beispiel für das Netzwerk: \\\\NAS\\Freigabe\\Ordner|" +
            "Ein ganzes Laufwerk (z. B. E:\\) ist als B nicht erlaubt.",
            "B gets a normal copy of A, without encryption and without old versions.|" +
            "B can be on a disk, a USB disk or the network.|" +
            "Network example: \\\\NAS\\Share\\Folder|" +
            "A whole drive (e.g. E:\\) is not allowed as B."),
        ["sync_ziel_beispiel"] = ("z. B. E:\\Spiegel\\Dokumente oder \\\\NAS\\Freigabe\\Dokumente",
            "e.g. E:\\Mirror\\Documents or \\\\NAS\\Share\\Documents"),
        ["sync_papierkorb"] = ("In den Papierkorb von B verschieben (empfohlen)",
            "Move to the recycle bin in B (recommended)"),
        ["sync_papierkorb_text"] = ("Gelöschte Dateien kommen in B in den Ordner «_FileBunker_Papierkorb». " +
            "So lassen sie sich noch zurückholen.",
            "Deleted files go to the folder «_FileBunker_Papierkorb» in B, so they can still be recovered."),
        ["sync_papierkorb_nach"] = ("Endgültig löschen nach", "Delete permanently after"),
        ["sync_papierkorb_tage"] = ("Tagen  (0 = nie löschen)", "days  (0 = never delete)"),
        ["sync_loeschen"] = ("Auch in B löschen", "Also delete in B"),
        ["sync_loeschen_text"] = ("B ist immer genau gleich wie A. Was in A versehentlich gelöscht wird, " +
            "ist auch in B weg.",
            "B is always exactly like A. Anything deleted in A by mistake is also gone from B."),
        ["sync_nie"] = ("In B nie löschen", "Never delete in B"),
        ["sync_nie_text"] = ("B behält alles, was je in A war, und wird mit der Zeit immer voller.",
            "B keeps everything that was ever in A and keeps growing over time."),
        ["sync_loeschen_hinweis"] = ("Geänderte Dateien werden in B immer durch die neue Fassung ersetzt.|" +
            "Ausnahmen gelten auch für B: Ausgelassenes bleibt in B unangetastet.|" +
            "Schutz: Ist A plötzlich leer (z. B. Netzlaufwerk nicht verbunden), entfernt FileBunker in B " +
            "nichts und meldet einen Fehler.",
            "Changed files in B are always replaced by the new version.|" +
            "Exclusions also apply to B: skipped items are left untouched in B.|" +
            "Safety: if A is suddenly empty (e.g. network drive not connected), FileBunker removes nothing in B and reports an error."),
        ["sync_auto_haken"] = ("Automatisch spiegeln", "Mirror automatically"),
        ["sync_einstecken_haken"] = ("Spiegeln, sobald die USB-Disk eingesteckt wird",
            "Mirror as soon as the USB disk is plugged in"),
        ["sync_einstecken_hinweis"] = ("Höchstens einmal pro Stunde.", "At most once per hour."),
        ["sync_auto_hinweis"] = ("War der PC zur geplanten Zeit aus, holt FileBunker das Spiegeln " +
            "beim nächsten Start nach. Automatisch läuft es, solange FileBunker im Infobereich " +
            "(neben der Uhr) aktiv ist.",
            "If the PC was off at the planned time, FileBunker catches up at the next start. " +
            "It runs automatically as long as FileBunker is active in the notification area (next to the clock)."),
        ["sync_jetzt_haken"] = ("Gleich nach dem Speichern spiegeln", "Mirror right after saving"),
        ["sync_zusammenfassung"] = ("Name: {0}\nQuelle (A): {1}\nZiel (B): {2}\nGelöscht in A: {3}\nAutomatisch: {4}",
            "Name: {0}\nSource (A): {1}\nDestination (B): {2}\nDeleted in A: {3}\nAutomatic: {4}"),
        ["sync_regel_papierkorb"] = ("in den Papierkorb von B, {0} Tage behalten", "to the recycle bin in B, kept {0} days"),
        ["sync_regel_papierkorb_immer"] = ("in den Papierkorb von B, für immer behalten", "to the recycle bin in B, kept forever"),
        ["sync_regel_loeschen"] = ("auch in B löschen", "also deleted in B"),
        ["sync_regel_nie"] = ("in B nie löschen", "never deleted in B"),
        ["fehler_sync_quelle"] = ("Bitte einen Quellordner (A) wählen, der existiert.", "Please choose a source folder (A) that exists."),
        ["fehler_sync_gleich"] = ("A und B dürfen nicht im selben Ordner liegen oder ineinander.",
            "A and B must not be the same folder or inside each other."),
        ["fehler_sync_laufwerk"] = ("Bitte für B einen Ordner wählen, nicht ein ganzes Laufwerk.",
            "Please choose a folder for B, not a whole drive."),
        ["jetzt_spiegeln"] = ("Jetzt spiegeln", "Mirror now"),
        ["job_sync_ziel"] = ("⇄ {0} → {1}", "⇄ {0} → {1}"),
        ["sync_plakette"] = ("⇄ SYNC", "⇄ SYNC"),
        ["status_sync_nochnie"] = ("Noch nie gespiegelt", "Never mirrored"),
        ["status_sync_ok"] = ("✔ Gespiegelt am {0}: {1}", "✔ Mirrored on {0}: {1}"),
        ["karte_laeuft_sync"] = ("«{0}» wird gespiegelt …", "Mirroring «{0}» …"),
        ["karte_ok_sync"] = ("✔ «{0}» gespiegelt", "✔ «{0}» mirrored"),
        ["karte_warnung_sync"] = ("⚠ «{0}» gespiegelt, mit Warnungen", "⚠ «{0}» mirrored, with warnings"),
        ["karte_fehler_sync"] = ("✖ «{0}» nicht gespiegelt", "✖ «{0}» not mirrored"),
        ["phase_kopieren"] = ("Dateien kopieren …", "Copying files …"),
        ["phase_entfernen"] = ("Gelöschtes nachführen …", "Handling deleted files …"),
        ["tray_laeuft_sync"] = ("FileBunker – spiegelt «{0}»", "FileBunker – mirroring «{0}»"),
        ["sync_teil_neu"] = ("{0} neu", "{0} new"),
        ["sync_teil_geaendert"] = ("{0} geändert", "{0} changed"),
        ["sync_teil_papierkorb"] = ("{0} in Papierkorb", "{0} to recycle bin"),
        ["sync_teil_entfernt"] = ("{0} entfernt", "{0} removed"),
        ["sync_teil_kopiert"] = (" ({0} kopiert)", " ({0} copied)"),
        ["sync_ergebnis_gleich"] = ("Alles aktuell, {0} Datei(en)", "Everything up to date, {0} file(s)"),
        ["fehler_sync_ziel_weg"] = ("Der Zielordner (B) ist nicht erreichbar. Ist die USB-Disk eingesteckt " +
            "oder das Netzlaufwerk verbunden?", "The destination folder (B) cannot be reached. Is the USB disk plugged in or the network drive connected?"),
        ["mail_betreff_fehler_sync"] = ("FileBunker: Sync «{0}» fehlgeschlagen ({1})", "FileBunker: sync «{0}» failed ({1})"),
        ["mail_betreff_warnung_sync"] = ("FileBunker: Sync «{0}» mit Warnungen ({1})", "FileBunker: sync «{0}» finished with warnings ({1})"),
        ["mail_text_fehler_sync"] = ("Das automatische Spiegeln «{0}» ist fehlgeschlagen.", "The automatic sync «{0}» failed."),
        ["mail_text_warnung_sync"] = ("Das automatische Spiegeln «{0}» ist mit Warnungen fertig geworden.",
            "The automatic sync «{0}» finished with warnings."),
        ["grafik_tag_sync"] = ("{0} Lauf/Läufe, kopiert {1}", "{0} run(s), {1} copied"),
        ["grafik_zeitraum_sync"] = ("letzte {0} Tage · {1} Läufe", "last {0} days · {1} runs"),
        ["grafik_ok_sync"] = ("Spiegeln erfolgreich", "Mirror successful"),
        ["grafik_hoehe_sync"] = ("Höhe = kopierte Daten", "Height = copied data"),
        ["verlauf_summe_sync"] = ("{0} Läufe · {1} erfolgreich · {2} mit Problemen · im Schnitt {3} · ⏱ = automatisch",
            "{0} runs · {1} successful · {2} with problems · average {3} · ⏱ = automatic"),
    };
}
