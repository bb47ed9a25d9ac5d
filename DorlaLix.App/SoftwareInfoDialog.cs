/*
 * Builds the about window entirely in code, with no markup. The constructor copies the owner's
 * resources and then lays out a DockPanel. A header is docked at the top, a footer holding the
 * contact box and the close button is docked at the bottom, and a scrolling body fills the space
 * between them. Every visible string goes through the local function L, which returns the German
 * or English text based on one language flag read at construction. AddSection then appends a
 * heading and a wrapped paragraph to the body for each section, in call order.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DorlaLix.App;

/// <summary>
/// Sealed window whose whole visual tree is created once in the constructor; it keeps no state in
/// fields of its own.
/// </summary>
internal sealed class SoftwareInfoDialog : Window
{
    /// <summary>
    /// Shown in the header, joined with the localized rights-reserved sentence by a middle dot.
    /// </summary>
    private const string Copyright = "© 2026 Jonas Weber";
    /// <summary>
    /// Shown in a read-only text box in the footer, so the address can be selected and copied.
    /// </summary>
    private const string Contact = "kontakt@jonasweber.example";

    /// <summary>
    /// The owner must not be null: its Resources collection is enumerated below, so a null owner
    /// throws there, after Owner has already been assigned.
    /// </summary>
    public SoftwareInfoDialog(Window owner)
    {
        Owner = owner;
        // The language is read once into a local that L captures, so a window that is already open
        // keeps its language even if UiLanguage.English changes later.
        bool english = UiLanguage.English;
        Title = L("DorlaLix · Software-Info", "DorlaLix · Software info");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The size is capped at the work area minus 24 px. For example, on a 1024×600 work area
        // the width stays 720 and the height becomes min(690, 576) = 576.
        Width = Math.Min(720, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(690, SystemParameters.WorkArea.Height - 24);
        // The minimum size never exceeds the actual size. With a 400 px wide work area, Width is
        // 376, so MinWidth is also 376 rather than 420.
        MinWidth = Math.Min(420, Width);
        MinHeight = Math.Min(320, Height);
        // The owner's resources are copied so that the brush keys and the scroll style used below
        // resolve in this window. DictionaryEntry is needed because ResourceDictionary enumerates
        // non-generically. Later changes to the owner's dictionary do not reach this copy.
        foreach (DictionaryEntry resource in owner.Resources)
            Resources[resource.Key] = resource.Value;
        // SetResourceReference is a dynamic lookup: if the key is absent, the property keeps its
        // default until a matching resource appears.
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        DockPanel root = new()
        {
            Margin = new Thickness(18)
        };
        Content = root;

        StackPanel header = new()
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Docked to the top before the scroll viewer is added, so the title block stays fixed
        // while the body scrolls.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = "DorlaLix 2.0",
            FontSize = 25,
            FontWeight = FontWeights.Bold
        });
        header.Children.Add(new TextBlock
        {
            Text = Copyright + " · " +
                L("Alle Rechte vorbehalten.", "All rights reserved."),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = L("Unabhängige, kostenlos nutzbare FDM- und Resin-Slicing-Software mit integriertem STL-Creator.",
                "Independent, free-to-use FDM and resin slicing software with an integrated STL Creator."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });

        DockPanel footer = new()
        {
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The footer is also added before the scroll viewer. Because the DockPanel's last child
        // fills whatever space remains, the footer keeps its height and stays visible at the
        // bottom.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // No Click handler is attached. With IsCancel set, Escape also activates the button, and
        // the window closes through DialogResult only when it was opened with ShowDialog.
        // IsDefault lets Enter trigger the same button.
        Button closeButton = new()
        {
            Content = L("Schließen", "Close"),
            MinWidth = 100,
            Padding = new Thickness(12, 6, 12, 6),
            IsDefault = true,
            IsCancel = true
        };
        // The button is docked right and added first, so the contact panel, added last, fills the
        // remaining width on the left.
        DockPanel.SetDock(closeButton, Dock.Right);
        footer.Children.Add(closeButton);

        StackPanel contact = new()
        {
            Margin = new Thickness(0, 0, 10, 0)
        };
        contact.Children.Add(new TextBlock
        {
            Text = L("Entwicklung und Kontakt", "Development and contact"),
            FontWeight = FontWeights.SemiBold
        });
        // A read-only TextBox is used instead of a TextBlock so the address can be selected and
        // copied. The zero border and zero padding make it look like plain text, and the visible
        // caret shows where a selection starts.
        TextBox email = new()
        {
            Text = Contact,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 3, 0, 0)
        };
        // Takes the same brushes as the window; otherwise the box's default background would show
        // as a white strip on a dark theme.
        email.SetResourceReference(BackgroundProperty, "WindowBgBrush");
        email.SetResourceReference(ForegroundProperty, "TextBrush");
        contact.Children.Add(email);
        footer.Children.Add(contact);

        // Horizontal scrolling is disabled so the content is measured at the viewport width.
        // Without this, the wrapped TextBlocks would get unlimited width and lay out as single
        // long lines.
        ScrollViewer scrollViewer = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The style is applied only if the key exists in the copied resources and holds a Style. A
        // missing key yields null, the pattern fails, and the default scroll viewer look is kept.
        if (Resources["SlimSidebarScroll"] is Style scrollStyle)
            scrollViewer.Style = scrollStyle;
        // Added last so it fills the space left between the header and the footer.
        root.Children.Add(scrollViewer);

        // The right margin keeps the wrapped text from running under the vertical scrollbar when
        // it appears.
        StackPanel body = new()
        {
            Margin = new Thickness(0, 0, 12, 0)
        };
        scrollViewer.Content = body;
        // The sections appear in the order of these calls. The numbers in their titles are part of
        // the strings, so they must be kept in step by hand if sections are reordered.
        AddSection(body, L("STL-Creator · Integrierter 3D-Modellbau", "STL Creator · Integrated 3D modelling"),
            L("Mit dem integrierten STL-Creator lassen sich eigene 3D-Modelle aus geometrischen Grundkörpern, Texten und importierten Vorlagen konstruieren. Die Bausteine können positioniert, skaliert, gedreht, kombiniert und als Ausschnitte verwendet werden. Eine 3D-Vorschau unterstützt den Modellbau; fertige Modelle können als STL exportiert oder direkt auf die DorlaLix-Druckplatte übernommen werden.",
                "The integrated STL Creator lets users build their own 3D models from geometric primitives, text and imported shapes. Building blocks can be moved, scaled, rotated, combined and used as cutouts. A 3D preview supports the modelling process; finished models can be exported as STL or transferred directly to the DorlaLix build plate."));
        AddSection(body, L("1. Urheberrecht und Nutzungsrechte", "1. Copyright and usage rights"),
            L("DorlaLix einschließlich des integrierten STL-Creators und seine urheberrechtlich schutzfähigen Bestandteile sind urheberrechtlich geschützt. Alle Rechte an den eigenen Bestandteilen bleiben Jonas Weber vorbehalten. Die Software darf kostenlos bestimmungsgemäß installiert und genutzt werden. Die kostenlose Bereitstellung bedeutet keine Freigabe als Open-Source-Software.\n\nEine darüber hinausgehende Vervielfältigung, Bearbeitung, Veröffentlichung, Weitergabe, Vermarktung oder öffentliche Bereitstellung bedarf der vorherigen Zustimmung des jeweiligen Rechteinhabers, soweit keine gesetzliche Erlaubnis oder gesonderte Lizenz besteht. Urheber- und Lizenzhinweise sind zu beachten. Gesetzlich erlaubte Handlungen, insbesondere erforderliche Sicherungskopien, bleiben unberührt. Für Bestandteile Dritter gelten deren jeweilige Rechte und Lizenzen.",
                "DorlaLix, including the integrated STL Creator, and its copyrightable components are protected by copyright. Jonas Weber reserves all rights in his own components. The software may be installed and used free of charge for its intended purpose. Free availability does not constitute an open-source release.\n\nAny further reproduction, modification, publication, distribution, commercial distribution or making available to the public requires prior permission from the respective rights holder unless permitted by law or a separate licence. Copyright and licence notices must be respected. Acts permitted by law, including necessary backup copies, remain unaffected. Third-party components remain subject to their respective rights and licences."));
        AddSection(body, L("2. Kostenlosigkeit und freiwillige Unterstützung", "2. Free use and voluntary support"),
            L("DorlaLix wird kostenlos bereitgestellt. Eine finanzielle Unterstützung über den PayPal-Button ist vollständig freiwillig und keine Voraussetzung für die Nutzung. Betrag und Zahlung bestimmt der Unterstützer selbst. Eine Zuwendung ist kein Kaufpreis und begründet keinen Anspruch auf Gegenleistungen, zusätzliche Funktionen, bevorzugten Support, Updates, Fehlerbehebungen oder die Fortführung des Projekts. Gesetzliche Ansprüche bleiben unberührt. Bei Nutzung von PayPal gelten die Bedingungen und Datenschutzhinweise des Zahlungsdienstes.",
                "DorlaLix is provided free of charge. Financial support via the PayPal button is entirely voluntary and is not a condition of use. The supporter decides the amount and whether to pay. A contribution is not a purchase price and creates no entitlement to benefits, additional features, priority support, updates, bug fixes or continued development. Statutory rights remain unaffected. PayPal's terms and privacy information apply when using its payment service."));
        AddSection(body, L("3. Bereitstellung und Gewährleistung", "3. Availability and warranties"),
            L("DorlaLix ist ein unabhängiges Softwareprojekt. Es wird keine freiwillige Garantie für Fehlerfreiheit, Verfügbarkeit, Kompatibilität mit einem bestimmten Drucker oder den Erfolg eines Druckauftrags übernommen. Die Software und ihre Ergebnisse können Fehler enthalten, insbesondere bei neuen Geräteprofilen, Firmware-Versionen oder ungewöhnlichen Modellen. Es besteht keine Zusage einer bestimmten Weiterentwicklung oder eines bestimmten Supportumfangs. Zwingende gesetzliche Rechte bleiben unberührt.",
                "DorlaLix is an independent software project. No voluntary warranty is given as to freedom from defects, availability, compatibility with a particular printer or the success of a print job. The software and its results may contain errors, particularly with new device profiles, firmware versions or unusual models. No particular future development or level of support is promised. Mandatory statutory rights remain unaffected."));
        AddSection(body, L("4. Haftungsbeschränkung", "4. Limitation of liability"),
            L("Soweit eine Haftungsbeschränkung wirksam vereinbart und gesetzlich zulässig ist, ist die Haftung für einfach fahrlässig verursachte Schäden ausgeschlossen, sofern keine wesentliche Vertragspflicht verletzt wurde. Bei einfach fahrlässiger Verletzung einer wesentlichen Vertragspflicht ist die Haftung auf den für den Vertrag typischen und vorhersehbaren Schaden begrenzt. Wesentliche Vertragspflichten sind Pflichten, deren Erfüllung die ordnungsgemäße Vertragsdurchführung erst ermöglicht und auf deren Einhaltung der Nutzer regelmäßig vertrauen darf.\n\nDies gilt auch für Sachschäden an Druckern und Zubehör, Materialverluste, fehlgeschlagene Drucke, Datenverluste und Folgeschäden, soweit die genannten Voraussetzungen erfüllt sind. Von diesen Beschränkungen ausgenommen bleiben die Haftung für Vorsatz und grobe Fahrlässigkeit, für schuldhaft verursachte Schäden an Leben, Körper oder Gesundheit, bei arglistig verschwiegenen Mängeln oder einer ausdrücklich übernommenen Garantie sowie jede sonstige zwingende gesetzliche Haftung, insbesondere nach dem jeweils geltenden Produkthaftungsrecht.",
                "To the extent that a limitation of liability has been validly agreed and is permitted by law, liability for damage caused by ordinary negligence is excluded unless an essential contractual obligation has been breached. In the event of an ordinarily negligent breach of an essential contractual obligation, liability is limited to damage typical of the contract and reasonably foreseeable. Essential contractual obligations are duties necessary for proper performance of the contract and on whose fulfilment the user may normally rely.\n\nThis also applies to property damage to printers and accessories, material losses, failed prints, data loss and consequential damage, insofar as the stated conditions are met. These limitations do not apply to intentional misconduct or gross negligence, culpable injury to life, body or health, fraudulently concealed defects or an expressly assumed guarantee, or any other mandatory statutory liability, in particular under applicable product liability law."));
        AddSection(body, L("5. Verantwortung und sicherer Druckbetrieb", "5. Responsibility and safe printing"),
            L("Vor dem Druck müssen Geräteprofil, Material, Temperaturen, Abmessungen, Druckvorschau und erzeugte Druckdatei auf Eignung geprüft werden. Der Drucker ist entsprechend den Herstellerangaben, einschließlich der Brand-, Hitze-, UV- und Harzschutzmaßnahmen, zu betreiben und zu überwachen. Sicherheitseinrichtungen dürfen nicht umgangen werden. Bei erkennbaren Fehlfunktionen ist der Druck sicher abzubrechen. Die Software ist nicht als alleinige Grundlage für sicherheitskritische oder medizinische Bauteile vorgesehen. Wichtige Projekte und Einstellungen sind regelmäßig zu sichern. Für verwendete Modelle, Materialien und deren rechtmäßige Nutzung ist der Nutzer verantwortlich, soweit diese in seinem Verantwortungsbereich liegen.",
                "Before printing, check the device profile, material, temperatures, dimensions, print preview and generated print file for suitability. Operate and supervise the printer in accordance with the manufacturer's instructions, including fire, heat, UV and resin safety measures. Do not bypass safety mechanisms. If a malfunction is detected, stop printing safely. The software is not intended as the sole basis for safety-critical or medical parts. Back up important projects and settings regularly. Users are responsible for the models and materials they use and their lawful use, to the extent these matters are within their responsibility."));
        AddSection(body, L("6. Unabhängigkeit und Rechte Dritter", "6. Independence and third-party rights"),
            L("DorlaLix ist kein offizielles Produkt der genannten Drucker-, Firmware- oder Komponentenhersteller. Produktnamen und Marken dienen der Beschreibung der Kompatibilität und verbleiben bei ihren jeweiligen Rechteinhabern. Die Nutzung von DorlaLix überträgt keine Rechte an fremden Modellen oder Inhalten und ändert nichts an den Rechten an eigenen Druckmodellen.",
                "DorlaLix is not an official product of the printer, firmware or component manufacturers mentioned. Product names and trademarks identify compatibility and remain with their respective owners. Using DorlaLix does not transfer rights in third-party models or content, nor does it change rights in users' own print models."));
        // This return only ends the statement list; the local function L declared after it is
        // still in scope for every call above.
        return;

        // Returns en when the captured flag is true and de otherwise, for example "Close" instead
        // of "Schließen".
        string L(string de, string en)
        {
            return english ? en : de;
        }
    }

    /// <summary>
    /// Appends exactly two TextBlocks per call, heading first and then the paragraph. A "\n\n"
    /// inside the text shows up as a blank line within one paragraph block.
    /// </summary>
    private static void AddSection(StackPanel body, string title, string text)
    {
        // The heading's top margin of 8 adds to the previous paragraph's bottom margin of 12,
        // giving a 20 px gap between sections.
        body.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4),
            TextWrapping = TextWrapping.Wrap
        });
        // A fixed LineHeight of 19 at font size 13 gives evenly spaced lines in the long wrapped
        // paragraphs.
        body.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            Margin = new Thickness(0, 0, 0, 12)
        });
    }
}
