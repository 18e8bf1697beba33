/*
 * Shows a notification-area icon, loaded from the app's assets, with an open item and a quit item.
 * Clicking the icon or the open item shows the main window, and quit awaits the window's shutdown.
 * The tooltip follows the window's state text, and the menu captions are re-read whenever the
 * language changes.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using System;

namespace FileBunker
{
    /// <summary>
    /// Das Symbol im Infobereich der Taskleiste.
    /// </summary>
    public sealed class Infobereich
    {
        readonly TrayIcon _symbol;
        readonly NativeMenuItem _oeffnen = new NativeMenuItem();
        readonly NativeMenuItem _beenden = new NativeMenuItem();
        /// <summary>
        /// Holds the most recent state text, starting with the ready text and replaced on every
        /// ZustandGeaendert event.
        /// </summary>
        string _zustand;

        public Infobereich(Avalonia.Application app, HauptFenster fenster)
        {
            _zustand = Sprache.T("tray_bereit");

            // The stream is only needed while the WindowIcon is built, so the using declaration
            // closes it when the constructor ends.
            using var strom = AssetLoader.Open(
                new Uri("avares://FileBunker/Assets/FileBunker.ico"));

            _symbol = new TrayIcon
            {
                Icon = new WindowIcon(strom),
                ToolTipText = _zustand,
                Menu = new NativeMenu
                {
                    Items =
                    {
                        _oeffnen,
                        new NativeMenuItemSeparator(),
                        _beenden
                    }
                },
                IsVisible = true
            };

            // Klick auf das Symbol öffnet das Fenster
            _symbol.Clicked += (_, _) => fenster.Zeigen();
            _oeffnen.Click += (_, _) => fenster.Zeigen();

            _beenden.Click += async (_, _) => await fenster.Beenden();

            // Der Zustand erscheint als Hinweistext am Symbol
            fenster.ZustandGeaendert += text =>
            {
                _zustand = text;
                _symbol.ToolTipText = text;
            };

            // Die Menüpunkte wechseln mit der Sprache
            Sprache.Geaendert += TexteSetzen;
            // Called once here so the items have captions before any language change occurs.
            TexteSetzen();

            // Registers the icon with the application.
            TrayIcon.SetIcons(app, new TrayIcons { _symbol });
        }

        void TexteSetzen()
        {
            _oeffnen.Header = Sprache.T("tray_oeffnen");
            _beenden.Header = Sprache.T("menue_beenden");
        }

        public void Entfernen()
        {
            // Hides the icon first, then releases it.
            _symbol.IsVisible = false;
            _symbol.Dispose();
        }
    }
}
