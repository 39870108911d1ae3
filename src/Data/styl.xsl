<?xml version="1.0" encoding="UTF-8"?>
<!-- Plain HTML view of an FA(3) invoice for PDF printing. Parameters come from InvoicePdfRenderer. -->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:fa="http://crd.gov.pl/wzor/2025/06/25/13775/"
                exclude-result-prefixes="fa">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>

  <xsl:param name="ksefNumber" select="''"/>
  <xsl:param name="qrUrl" select="''"/>
  <xsl:param name="qrCodeImageBase64" select="''"/>

  <xsl:template match="/fa:Faktura">
    <html>
      <head>
        <meta charset="UTF-8"/>
        <title>Faktura <xsl:value-of select="fa:Fa/fa:P_2"/></title>
        <style>
          body { font-family: sans-serif; font-size: 11pt; margin: 1.5cm; }
          h1 { font-size: 16pt; }
          table { border-collapse: collapse; width: 100%; margin-top: 1em; }
          th, td { border: 1px solid #999; padding: 4px 6px; text-align: left; }
          td.num { text-align: right; }
          .parties td { vertical-align: top; width: 50%; }
          .qr { margin-top: 2em; font-size: 9pt; }
        </style>
      </head>
      <body>
        <h1>Faktura VAT nr <xsl:value-of select="fa:Fa/fa:P_2"/></h1>
        <p>Numer KSeF: <xsl:value-of select="$ksefNumber"/></p>
        <p>
          Data wystawienia: <xsl:value-of select="fa:Fa/fa:P_1"/>
          <xsl:if test="fa:Fa/fa:P_6"> | Data dostawy/wykonania usługi: <xsl:value-of select="fa:Fa/fa:P_6"/></xsl:if>
        </p>

        <table class="parties">
          <tr><th>Sprzedawca</th><th>Nabywca</th></tr>
          <tr>
            <td><xsl:apply-templates select="fa:Podmiot1"/></td>
            <td><xsl:apply-templates select="fa:Podmiot2"/></td>
          </tr>
        </table>

        <table>
          <tr><th>Lp.</th><th>Nazwa</th><th>Ilość</th><th>J.m.</th><th>Cena netto</th><th>Wartość netto</th><th>Stawka VAT</th></tr>
          <xsl:for-each select="fa:Fa/fa:FaWiersz">
            <tr>
              <td><xsl:value-of select="fa:NrWierszaFa"/></td>
              <td><xsl:value-of select="fa:P_7"/></td>
              <td class="num"><xsl:value-of select="fa:P_8B"/></td>
              <td><xsl:value-of select="fa:P_8A"/></td>
              <td class="num"><xsl:value-of select="fa:P_9A"/></td>
              <td class="num"><xsl:value-of select="fa:P_11"/></td>
              <td class="num"><xsl:value-of select="fa:P_12"/></td>
            </tr>
          </xsl:for-each>
        </table>

        <table>
          <tr><th>Razem netto</th><th>Razem VAT</th><th>Do zapłaty</th></tr>
          <tr>
            <td class="num"><xsl:value-of select="fa:Fa/fa:P_13_1"/>&#160;<xsl:value-of select="fa:Fa/fa:KodWaluty"/></td>
            <td class="num"><xsl:value-of select="fa:Fa/fa:P_14_1"/>&#160;<xsl:value-of select="fa:Fa/fa:KodWaluty"/></td>
            <td class="num"><xsl:value-of select="fa:Fa/fa:P_15"/>&#160;<xsl:value-of select="fa:Fa/fa:KodWaluty"/></td>
          </tr>
        </table>

        <xsl:if test="$qrCodeImageBase64 != ''">
          <div class="qr">
            <img src="{$qrCodeImageBase64}" width="150" height="150" alt="Kod QR"/>
            <xsl:if test="$qrUrl != ''"><div><xsl:value-of select="$qrUrl"/></div></xsl:if>
          </div>
        </xsl:if>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="fa:Podmiot1 | fa:Podmiot2">
    <div><xsl:value-of select="fa:DaneIdentyfikacyjne/fa:Nazwa"/></div>
    <div>NIP: <xsl:value-of select="fa:DaneIdentyfikacyjne/fa:NIP"/></div>
    <div><xsl:value-of select="fa:Adres/fa:AdresL1"/></div>
    <div><xsl:value-of select="fa:Adres/fa:AdresL2"/></div>
  </xsl:template>
</xsl:stylesheet>
