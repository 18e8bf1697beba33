/*
 * Builds the whole control tree of the job wizard window in code: a header for the step counter
 * and title, a footer with an error line and cancel, back and next buttons, and a content panel
 * holding one stacked panel per wizard page. Every element other code must reach is given a name
 * through the local helper Benenne and registered in one NameScope, which is attached to the
 * window and sealed at the very end. Colours are not set as fixed brushes but bound to resource
 * keys through Farbe, so they resolve against the resources reachable from each control. Labels,
 * buttons and hint boxes are created without text, and all pages except Schritt1 start hidden.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace FileBunker
{
    public partial class JobAssistent : Window
    {
        private void OberflaecheAufbauen()
        {
            // Collects every named element while the tree is built. It becomes the window's name
            // scope only at the end, so controls can be found by name only after that point.
            var namen = new NameScope();

            // Sets Name and registers the element under the same string, then returns it typed as
            // T so it can sit inline inside object initializers. Names must be unique within the
            // scope, and registering after namen.Complete() is no longer allowed.
            T Benenne<T>(string name, T element) where T : StyledElement
            {
                element.Name = name;
                namen.Register(name, element);
                return element;
            }

            // Creates a named whole-number field. It runs from 0 up to the given maximum in steps
            // of 1, the format "0" shows no decimals, and the spinner buttons are hidden. For
            // example, Zahlfeld("AlleTageFeld", 99, 56) gives a 56-wide field limited to 0..99.
            NumericUpDown Zahlfeld(string name, decimal maximum, double breite) =>
                Benenne(name, new NumericUpDown
                {
                    Minimum = 0,
                    Maximum = maximum,
                    Increment = 1,
                    FormatString = "0",
                    Width = breite,
                    ShowButtonSpinner = false
                });

            // Creates a two-column row: a star column for the text field and an Auto column for
            // the button. Because the Auto column is in SharedSizeGroup "knopf", every such row
            // inside one shared-size scope gets the same button-column width. The text fields of
            // those rows therefore end at the same horizontal position.
            Grid KnopfZeile() => new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "knopf" }
                }
            };

            // The icon is loaded from an asset embedded in the FileBunker assembly through an
            // avares URI.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FileBunker/Assets/FileBunker.ico")));
            // The fixed 640 by 560 size and CanResize = false mean every page must fit this area;
            // nothing here adds scrolling.
            Width = 640;
            Height = 560;
            CanResize = false;
            // CenterOwner centres the window over its owner when it is shown with one.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // DockPanel fills its last child into the space left over. The header and footer are
            // therefore docked first and the content panel is added last.
            var wurzel = new DockPanel();
            Content = wurzel;

            // Kopfbereich
            var kopf = new Border { Padding = new Thickness(24, 14, 24, 14) };
            // The header is docked to the top; its background comes from the resource key
            // "Farbe.kopf".
            DockPanel.SetDock(kopf, Dock.Top);
            Farbe(kopf, Border.BackgroundProperty, "Farbe.kopf");
            // SchrittText is the small line above SchrittTitel; both are named so the page logic
            // can change their text on every step.
            var schrittText = Benenne("SchrittText", new TextBlock { FontSize = 12 });
            Farbe(schrittText, TextBlock.ForegroundProperty, "Farbe.kopf_unter");
            var schrittTitel = Benenne("SchrittTitel", new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold });
            Farbe(schrittTitel, TextBlock.ForegroundProperty, "Farbe.kopf_text");
            // Spacing 2 keeps the two header lines close together as one block.
            kopf.Child = new StackPanel { Spacing = 2, Children = { schrittText, schrittTitel } };
            wurzel.Children.Add(kopf);

            // Fußleiste mit Knöpfen
            var fuss = new Border
            {
                Padding = new Thickness(24, 12, 24, 12),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            // The footer is docked to the bottom. Its one-pixel top border, coloured from
            // "Farbe.rand", separates it from the content.
            DockPanel.SetDock(fuss, Dock.Bottom);
            Farbe(fuss, Border.BorderBrushProperty, "Farbe.rand");
            // The error text sits in the star column 0, so it takes all width the three buttons
            // leave and wraps there. The right margin of 12 keeps it clear of the cancel button.
            var fehlerText = Spalte(Benenne("FehlerText", new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            }), 0);
            Farbe(fehlerText, TextBlock.ForegroundProperty, "Farbe.rot");
            // IsCancel lets the Escape key trigger AbbrechenKnopf and IsDefault lets Enter trigger
            // WeiterKnopf. The "akzent" class gives the next button its own style.
            fuss.Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                Children =
                {
                    fehlerText,
                    Spalte(Benenne("AbbrechenKnopf", new Button { Margin = new Thickness(0, 0, 8, 0), IsCancel = true }), 1),
                    Spalte(Benenne("ZurueckKnopf", new Button { Margin = new Thickness(0, 0, 8, 0) }), 2),
                    Spalte(Benenne("WeiterKnopf", new Button { Classes = { "akzent" }, IsDefault = true }), 3)
                }
            };
            // The footer is added before the content panel, which is required for the DockPanel
            // fill rule above.
            wurzel.Children.Add(fuss);

            // A plain Panel stacks all its children on top of each other in the same area. Which
            // page the user sees is controlled only by IsVisible, so at most one page should be
            // visible at a time.
            var inhalt = new Panel { Margin = new Thickness(24, 18, 24, 12) };
            wurzel.Children.Add(inhalt);

            // Auswahl der Job-Art
            var schlossBogen = new Path
            {
                Data = Geometry.Parse("M5,11 V7 A5,5 0 0 1 15,7 V11"),
                StrokeThickness = 2.6
            };
            // The lock symbol is built from two shapes: this arc as a stroked Path and a rounded
            // Border as the body below it. Both take their colour from "Farbe.titel".
            Farbe(schlossBogen, Shape.StrokeProperty, "Farbe.titel");
            var schlossKoerper = new Border
            {
                Width = 18,
                Height = 13,
                CornerRadius = new CornerRadius(2.5)
            };
            // Canvas.SetLeft and SetTop place the 18 by 13 body at (1, 10) inside the 20 by 24
            // canvas, so it overlaps the lower end of the arc.
            Canvas.SetLeft(schlossKoerper, 1);
            Canvas.SetTop(schlossKoerper, 10);
            Farbe(schlossKoerper, Border.BackgroundProperty, "Farbe.titel");

            // Zeile places the backup card in row 0 of the grid created for SchrittArt. Both radio
            // buttons use the same GroupName, so checking one clears the other; backup starts
            // checked.
            var artBackupKarte = Zeile(Benenne("ArtBackupKarte", new Border
            {
                Classes = { "artkarte" },
                Child = Benenne("ArtBackupWahl", new RadioButton
                {
                    GroupName = Art,
                    IsChecked = true,
                    Classes = { "artwahl" },
                    Content = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new Viewbox
                            {
                                // The Viewbox scales the 20 by 24 canvas into a 22 by 26 box. The
                                // shape coordinates can stay in canvas units while the displayed
                                // size is set here.
                                Width = 22,
                                Height = 26,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Child = new Canvas
                                {
                                    Width = 20,
                                    Height = 24,
                                    Children = { schlossBogen, schlossKoerper }
                                }
                            },
                            Benenne("ArtBackupTitel", new TextBlock { Classes = { "titel" }, FontSize = 15 }),
                            Benenne("ArtBackupText", new TextBlock { Classes = { "grau" }, TextWrapping = TextWrapping.Wrap })
                        }
                    }
                })
            }), 0);

            // The sync card goes to row 2. Row 1 between the two cards is a fixed 12-unit gap.
            var artSyncKarte = Zeile(Benenne("ArtSyncKarte", new Border
            {
                Classes = { "artkarte" },
                Child = Benenne("ArtSyncWahl", new RadioButton
                {
                    GroupName = Art,
                    Classes = { "artwahl" },
                    Content = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Text = "⇄", FontSize = 22, Classes = { "titel" } },
                            Benenne("ArtSyncTitel", new TextBlock { Classes = { "titel" }, FontSize = 15 }),
                            Benenne("ArtSyncText", new TextBlock { Classes = { "grau" }, TextWrapping = TextWrapping.Wrap })
                        }
                    }
                })
            }), 2);

            // SchrittArt starts hidden; the page logic decides when it is shown. ArtHinweise is an
            // empty StackPanel meant to be filled with hint lines.
            inhalt.Children.Add(Benenne("SchrittArt", new StackPanel
            {
                Spacing = 14,
                IsVisible = false,
                Children =
                {
                    new Grid
                    {
                        // "Auto,12,Auto" gives each card its natural height, with a fixed 12-unit
                        // gap row between them.
                        RowDefinitions = new RowDefinitions("Auto,12,Auto"),
                        Children = { artBackupKarte, artSyncKarte }
                    },
                    new Border
                    {
                        Classes = { "hinweisbox" },
                        Child = Benenne("ArtHinweise", new StackPanel { Spacing = 4 })
                    }
                }
            }));

            // Ordner für die Synchronisation
            var syncQuelle = KnopfZeile();
            // Source folder row: a text field in the star column and a browse button in the shared
            // "knopf" column.
            syncQuelle.Children.Add(Spalte(Benenne("SyncQuelleFeld", new TextBox { Margin = new Thickness(0, 0, 8, 0) }), 0));
            syncQuelle.Children.Add(Spalte(Benenne("SyncQuelleKnopf", new Button()), 1));

            // This row has only the arrow in column 0 and nothing in column 1. Column 1 still
            // takes the shared button width, so the arrow is centred over the text fields above
            // and below it, not over the whole row.
            var syncPfeilZeile = KnopfZeile();
            syncPfeilZeile.Margin = new Thickness(0, 10, 0, 6);
            syncPfeilZeile.Children.Add(Spalte(Benenne("SyncPfeil", new TextBlock
            {
                Classes = { "titel" },
                Margin = new Thickness(0, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }), 0));

            // Target folder row, built the same way as the source row, so both buttons end up the
            // same width.
            var syncZiel = KnopfZeile();
            syncZiel.Children.Add(Spalte(Benenne("SyncZielFeld", new TextBox { Margin = new Thickness(0, 0, 8, 0) }), 0));
            syncZiel.Children.Add(Spalte(Benenne("SyncZielKnopf", new Button()), 1));

            // Holds name, source, arrow, target and a status line for the sync job. It starts
            // hidden like the other pages other than Schritt1.
            var syncOrdner = Benenne("SyncOrdner", new StackPanel
            {
                Spacing = 6,
                IsVisible = false,
                Children =
                {
                    Benenne("SyncNameLabel", new TextBlock { Classes = { "titel" } }),
                    Benenne("SyncNameFeld", new TextBox { Margin = new Thickness(0, 0, 0, 10) }),
                    Benenne("SyncQuelleLabel", new TextBlock { Classes = { "titel" } }),
                    syncQuelle,
                    syncPfeilZeile,
                    Benenne("SyncZielLabel", new TextBlock { Classes = { "titel" } }),
                    syncZiel,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                        Children =
                        {
                            Spalte(Benenne("SyncLaufwerkText", new TextBlock
                            {
                                Classes = { "grau" },
                                VerticalAlignment = VerticalAlignment.Center
                            }), 0),
                            Spalte(Benenne("SyncAusnahmenText", new TextBlock
                            {
                                Classes = { "grau" },
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            }), 1),
                            Spalte(Benenne("SyncAusnahmenKnopf", new Button()), 2)
                        }
                    },
                    new Border
                    {
                        Classes = { "hinweisbox" },
                        Margin = new Thickness(0, 12, 0, 0),
                        Child = Benenne("SyncOrdnerHinweise", new StackPanel { Spacing = 4 })
                    }
                }
            });
            // The shared-size scope is set on SyncOrdner. It makes the "knopf" Auto columns of the
            // three KnopfZeile rows inside it share one width; without it, each row would size its
            // button column on its own.
            Grid.SetIsSharedSizeScope(syncOrdner, true);
            // SyncOrdner is added to the content panel only after its scope flag is set, but the
            // order inside the panel does not matter for display because only visibility decides
            // what shows.
            inhalt.Children.Add(syncOrdner);

            // Umgang mit gelöschten Dateien bei der Synchronisation
            inhalt.Children.Add(Benenne("SyncLoeschenSchritt", new StackPanel
            {
                Spacing = 12,
                IsVisible = false,
                Children =
                {
                    new StackPanel
                    {
                        // Each of the three deletion options is a small stack: a bold radio
                        // button, then its explanation indented by 28 units to line up under the
                        // button text. All three share GroupName "loeschen", and none is checked
                        // here.
                        Spacing = 4,
                        Children =
                        {
                            Benenne("PapierkorbWahl", new RadioButton { GroupName = "loeschen", FontWeight = FontWeight.Bold }),
                            Benenne("PapierkorbText", new TextBlock
                            {
                                Classes = { "grau" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(28, 0, 0, 0)
                            }),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Margin = new Thickness(28, 4, 0, 0),
                                Children =
                                {
                                    Benenne("PapierkorbNachText", new TextBlock
                                    {
                                        Classes = { "grau" },
                                        VerticalAlignment = VerticalAlignment.Center
                                    }),
                                    Zahlfeld("PapierkorbTageFeld", 9999, 64),
                                    Benenne("PapierkorbTageText", new TextBlock
                                    {
                                        Classes = { "grau" },
                                        VerticalAlignment = VerticalAlignment.Center
                                    })
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            Benenne("LoeschenWahl", new RadioButton { GroupName = "loeschen", FontWeight = FontWeight.Bold }),
                            Benenne("LoeschenText", new TextBlock
                            {
                                Classes = { "grau" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(28, 0, 0, 0)
                            })
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            Benenne("NieWahl", new RadioButton { GroupName = "loeschen", FontWeight = FontWeight.Bold }),
                            Benenne("NieText", new TextBlock
                            {
                                Classes = { "grau" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(28, 0, 0, 0)
                            })
                        }
                    },
                    new Border
                    {
                        Classes = { "hinweisbox" },
                        Margin = new Thickness(0, 6, 0, 0),
                        Child = Benenne("SyncLoeschenHinweise", new StackPanel { Spacing = 4 })
                    }
                }
            }));

            // Schritt 1: Name und Quellen
            var quellenListe = Zeile(Benenne("QuellenListe", new ListBox { BorderThickness = new Thickness(1) }), 3);
            // The source list sits in the star row 3 of Schritt1, so it takes whatever height the
            // labels, name field and button bar leave. Its background and border are bound to
            // "Farbe.flaeche" and "Farbe.rand".
            Farbe(quellenListe, ListBox.BackgroundProperty, "Farbe.flaeche");
            Farbe(quellenListe, ListBox.BorderBrushProperty, "Farbe.rand");

            // Schritt1 is the only page that does not set IsVisible = false, so it is the page
            // shown when the window first opens.
            inhalt.Children.Add(Benenne("Schritt1", new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
                Children =
                {
                    Zeile(Benenne("NameLabel", new TextBlock { Classes = { "titel" }, Margin = new Thickness(0, 0, 0, 6) }), 0),
                    Zeile(Benenne("NameFeld", new TextBox { Margin = new Thickness(0, 0, 0, 16) }), 1),
                    Zeile(Benenne("QuellenLabel", new TextBlock { Classes = { "titel" }, Margin = new Thickness(0, 0, 0, 6) }), 2),
                    quellenListe,
                    Zeile(new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                        Margin = new Thickness(0, 10, 0, 0),
                        Children =
                        {
                            Spalte(Benenne("OrdnerHinzuKnopf", new Button { Margin = new Thickness(0, 0, 8, 0) }), 0),
                            Spalte(Benenne("OrdnerWegKnopf", new Button()), 1),
                            Spalte(Benenne("AusnahmenText", new TextBlock
                            {
                                Classes = { "grau" },
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Margin = new Thickness(8, 0, 8, 0)
                            }), 2),
                            Spalte(Benenne("AusnahmenKnopf", new Button()), 3)
                        }
                    }, 4)
                }
            }));

            // Schritt 2: Ziel
            inhalt.Children.Add(Benenne("Schritt2", new StackPanel
            {
                Spacing = 6,
                IsVisible = false,
                Children =
                {
                    Benenne("ZielLabel", new TextBlock { Classes = { "titel" } }),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            Spalte(Benenne("ZielFeld", new TextBox { Margin = new Thickness(0, 0, 8, 0) }), 0),
                            Spalte(Benenne("ZielSuchenKnopf", new Button()), 1)
                        }
                    },
                    Benenne("LaufwerkText", new TextBlock { Classes = { "grau" }, Margin = new Thickness(0, 2, 0, 0) }),
                    Benenne("ZielHinweis", new TextBlock
                    {
                        Classes = { "grau" },
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 14, 0, 0)
                    })
                }
            }));

            // Schritt 3: Passwort und Aufbewahrung
            inhalt.Children.Add(Benenne("Schritt3", new StackPanel
            {
                Spacing = 6,
                IsVisible = false,
                Children =
                {
                    Benenne("PasswortText", new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 8)
                    }),
                    Benenne("PasswortBereich", new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Benenne("PasswortLabel", new TextBlock { Classes = { "titel" } }),
                            Benenne("PasswortFeld", new TextBox { PasswordChar = '•' }),
                            Benenne("Passwort2Label", new TextBlock { Classes = { "titel" }, Margin = new Thickness(0, 6, 0, 0) }),
                            Benenne("Passwort2Feld", new TextBox { PasswordChar = '•' }),
                            Benenne("NotiertHaken", new CheckBox { Margin = new Thickness(0, 6, 0, 0) })
                        }
                    }),
                    Benenne("PasswortFestText", new TextBlock { Classes = { "grau" }, TextWrapping = TextWrapping.Wrap }),
                    Benenne("VersionenLabel", new TextBlock { Classes = { "titel" }, Margin = new Thickness(0, 12, 0, 0) }),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            Benenne("StaffelWahl", new RadioButton
                            {
                                GroupName = "aufbewahrung",
                                VerticalAlignment = VerticalAlignment.Center
                            }),
                            Zahlfeld("AlleTageFeld", 99, 56),
                            Benenne("AlleTageText", new TextBlock { VerticalAlignment = VerticalAlignment.Center })
                        }
                    },
                    Benenne("StaffelBereich", new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Margin = new Thickness(28, 0, 0, 0),
                        Children =
                        {
                            Zahlfeld("TageFeld", 999, 64),
                            Benenne("TageText", new TextBlock
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            }),
                            Zahlfeld("WochenFeld", 999, 64),
                            Benenne("WochenText", new TextBlock
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            }),
                            Zahlfeld("MonateFeld", 999, 64),
                            Benenne("MonateText", new TextBlock
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            }),
                            Zahlfeld("JahreFeld", 99, 64),
                            Benenne("JahreText", new TextBlock { VerticalAlignment = VerticalAlignment.Center })
                        }
                    }),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Benenne("AnzahlWahl", new RadioButton
                            {
                                GroupName = "aufbewahrung",
                                VerticalAlignment = VerticalAlignment.Center
                            }),
                            Zahlfeld("VersionenFeld", 9999, 80),
                            Benenne("AnzahlText", new TextBlock { VerticalAlignment = VerticalAlignment.Center })
                        }
                    },
                    Benenne("VersionenHinweis", new TextBlock { Classes = { "grau" }, TextWrapping = TextWrapping.Wrap })
                }
            }));

            // Schritt 4: Zeitplan
            inhalt.Children.Add(Benenne("Schritt4", new StackPanel
            {
                Spacing = 8,
                IsVisible = false,
                Children =
                {
                    Benenne("AutoHaken", new CheckBox { FontWeight = FontWeight.Bold }),
                    Benenne("PlanBereich", new StackPanel
                    {
                        Spacing = 8,
                        Margin = new Thickness(28, 4, 0, 0),
                        Children =
                        {
                            Benenne("TageLabel", new TextBlock { Classes = { "titel" } }),
                            Benenne("TageLeiste", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children =
                                {
                                    Benenne("ZeitLabel", new TextBlock
                                    {
                                        Classes = { "titel" },
                                        VerticalAlignment = VerticalAlignment.Center
                                    }),
                                    Benenne("ZeitWahl", new TimePicker
                                    {
                                        ClockIdentifier = "24HourClock",
                                        MinuteIncrement = 5
                                    })
                                }
                            }
                        }
                    }),
                    Benenne("EinsteckenHaken", new CheckBox
                    {
                        FontWeight = FontWeight.Bold,
                        Margin = new Thickness(0, 10, 0, 0)
                    }),
                    Benenne("EinsteckenHinweis", new TextBlock
                    {
                        Classes = { "grau" },
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(28, 0, 0, 0)
                    }),
                    Benenne("AutoHinweis", new TextBlock
                    {
                        Classes = { "grau" },
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 12, 0, 0)
                    }),
                    Benenne("AutostartHaken", new CheckBox { Margin = new Thickness(0, 4, 0, 0) })
                }
            }));

            // Schritt 5: Zusammenfassung
            var zusammenfassung = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(14),
                Child = Benenne("ZusammenfassungText", new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 22
                })
            };
            // The summary box uses the same surface and border colour keys as the source list. Its
            // TextBlock has a fixed LineHeight of 22 so the summary lines stay evenly spaced.
            Farbe(zusammenfassung, Border.BackgroundProperty, "Farbe.flaeche");
            Farbe(zusammenfassung, Border.BorderBrushProperty, "Farbe.rand");

            // JetztSichernHaken starts checked. It stays so unless the page logic or the user
            // clears it.
            inhalt.Children.Add(Benenne("Schritt5", new StackPanel
            {
                Spacing = 12,
                IsVisible = false,
                Children =
                {
                    zusammenfassung,
                    Benenne("JetztSichernHaken", new CheckBox { IsChecked = true })
                }
            }));

            // The scope is attached to the window only after every Benenne call. Complete() then
            // seals it, so any element named later in this method would fail to register.
            NameScope.SetNameScope(this, namen);
            namen.Complete();
        }

        /// <summary>
        /// Binds the given property to the resource found under the key, looked up from the target
        /// control. The lookup runs through the control's place in the tree, so it works even
        /// though it is called before the control is added there. The value can also change when
        /// the resources reachable from the control change.
        /// </summary>
        private static void Farbe(Control ziel, AvaloniaProperty eigenschaft, string schluessel)
        {
            ziel.Bind(eigenschaft, ziel.GetResourceObservable(schluessel));
        }

        /// <summary>
        /// Sets the Grid.Column attached property and returns the same element, so placement can be
        /// written inline in a Children initializer. The value only takes effect when the parent is
        /// a Grid; without this call the element stays in column 0.
        /// </summary>
        private static T Spalte<T>(T element, int spalte) where T : Control
        {
            Grid.SetColumn(element, spalte);
            return element;
        }

        /// <summary>
        /// Counterpart to Spalte for Grid.Row. For example, Zeile(quellenListe, 3) puts the list
        /// into the star row of Schritt1.
        /// </summary>
        private static T Zeile<T>(T element, int zeile) where T : Control
        {
            Grid.SetRow(element, zeile);
            return element;
        }
    }
}
