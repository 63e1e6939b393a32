/*
 * Supplies the fixed title and body text of the Terms of Service and the Privacy Policy as static
 * read-only properties. Each title carries the version identifier that the documents' own Changes
 * sections describe as the one shown at acceptance, and the change notes cite the same
 * identifiers. The bodies are raw string literals, so line breaks and the blank lines between
 * numbered sections come through exactly as written wherever the text is displayed.
 */
namespace TorraNex.Desktop.Legal;

/// <summary>
/// Professional-style legal copy for the desktop client (Terms of Service + Privacy Policy).
/// </summary>
public static class LegalDocuments
{
    /// <summary>
    /// The parenthesised identifier is the terms version. Section 8 of the body says updates are
    /// published by changing this string, and the change notes name the same identifier, so the
    /// title, the body and the notes move together.
    /// </summary>
    public static string TermsTitle => "TorraNex — Terms of Service (terms-2026-04-09)";

    /// <summary>
    /// Ten numbered sections separated by blank lines, with sections 6 and 7 in capitals. The
    /// closing quotes sit in column one, so no leading whitespace is stripped, and any indentation
    /// added to these lines would become part of the displayed text.
    /// </summary>
    public static string TermsBody =>
"""
1. Agreement
By creating an account or using TorraNex (“Software”), you agree to these Terms of Service on behalf of yourself and, if applicable, the organization you represent. If you do not agree, do not use the Software.

2. The service
TorraNex is a desktop application for construction and field operations teams to manage inventory, sites, catalog data, and related workflows. The Software is designed to operate primarily with data stored locally on your device (e.g. SQLite). Features may change between releases.

3. License
Subject to these Terms, we grant you a non-exclusive, non-transferable license to use the Software for your internal business purposes. You may not reverse engineer, circumvent technical limitations, rent, sell, sublicense, or publicly distribute the Software except as permitted by applicable law.

4. Accounts and security
You are responsible for maintaining the confidentiality of your credentials and recovery key. You are responsible for all activity under your account. Notify your administrator or IT contact promptly if you suspect unauthorized access.

5. Your data and compliance
You retain ownership of data you enter into the Software. You are responsible for backups, retention policies, and compliance with laws and contracts that apply to your organization (including workplace safety, employment, and industry-specific rules). TorraNex does not provide legal or compliance advice.

6. Disclaimer
THE SOFTWARE IS PROVIDED “AS IS” WITHOUT WARRANTIES OF ANY KIND, WHETHER EXPRESS OR IMPLIED, INCLUDING MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, AND NON-INFRINGEMENT, TO THE MAXIMUM EXTENT PERMITTED BY LAW.

7. Limitation of liability
TO THE MAXIMUM EXTENT PERMITTED BY LAW, IN NO EVENT SHALL THE LICENSOR OR CONTRIBUTORS BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, OR PUNITIVE DAMAGES, OR LOSS OF PROFITS, DATA, OR GOODWILL, ARISING OUT OF OR RELATED TO YOUR USE OF THE SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGES. IN ANY CASE, AGGREGATE LIABILITY FOR ALL CLAIMS RELATING TO THE SOFTWARE SHALL NOT EXCEED THE AMOUNT YOU PAID FOR THE SOFTWARE IN THE TWELVE (12) MONTHS BEFORE THE CLAIM (OR, IF NONE, FIFTY DOLLARS (USD $50)).

8. Changes
We may update these Terms by publishing a new version string in the application. Continued use after the effective version change may require renewed acceptance. Material changes will be reflected in the version identifier shown at acceptance.

9. Governing law
These Terms are governed by the laws applicable in your primary place of business and the jurisdiction you select in any separate written agreement; in the absence of such agreement, you agree to resolve disputes in the courts of general jurisdiction where your organization is headquartered.

10. Contact
For product support, contact your organization’s administrator or IT department. For legal notices relating to these Terms, use the contact channel your organization designates for TorraNex.
""";

    /// <summary>
    /// Carries the privacy version identifier. Section 9 of the policy says this is the identifier
    /// shown in the app for the accepted document, and the change notes cite the same one.
    /// </summary>
    public static string PrivacyTitle => "TorraNex — Privacy Policy (privacy-2026-04-09)";

    /// <summary>
    /// Ten numbered sections. Section 3 says data leaves the device only through export, future
    /// sync, or backups and monitoring configured outside the application, and Section 4 says
    /// passwords and recovery secrets are kept only as salted hashes. Both make claims about how
    /// the application stores data, so changes to storage bear on this text.
    /// </summary>
    public static string PrivacyBody =>
"""
1. Who this applies to
This Privacy Policy describes how TorraNex processes information when you use the desktop application. The “data controller” for personal data is typically your employer or the organization that deployed the Software; where that organization instructs you to use TorraNex, they determine the purposes of processing.

2. What we process
• Account data: email address (used as your sign-in identifier), password verification data (stored as a salted hash), and optional recovery-key verification data (stored as a hash).
• Operational data: inventory, sites, companies, users, roles, audit events, and similar business records you or your organization enter.
• Technical data: the application may log errors or diagnostics locally as configured by your build or administrator.

3. Local storage
By default, TorraNex stores application data in a local database on the device where it runs. Data does not leave that device except if you export files, integrate future sync features, or your organization configures backups or monitoring outside this application.

4. Passwords and recovery
Passwords and recovery secrets are not stored in plain text. Only salted hashes suitable for verification are retained. Losing your recovery key may prevent password reset as designed by your security policy.

5. Legal basis (GDPR-style framing)
Where the GDPR or similar law applies, processing is typically based on: performance of a contract (providing the Software to your organization), legitimate interests (security, audit trails, product improvement in aggregated form), and, where required, consent captured at registration or policy updates.

6. Retention
Retention is controlled by your organization’s policies, backups, and database administration. Uninstalling the application may leave data on disk until explicitly deleted.

7. Your rights
Depending on applicable law, you may have rights to access, rectify, delete, restrict, or object to processing, and to lodge a complaint with a supervisory authority. Exercise these rights through your organization’s administrator, who can export or delete data held in the local database.

8. Children
The Software is not directed at children and is intended for business use.

9. Changes
We may update this Policy; the version identifier shown in the app reflects the document you accepted. Continued use after an update may require renewed acceptance.

10. Contact
For privacy requests, contact your organization’s administrator first. They manage the deployment and data held in TorraNex.
""";
}
