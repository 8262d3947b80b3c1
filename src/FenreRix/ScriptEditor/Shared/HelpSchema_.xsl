<?xml version="1.0" encoding="utf-8"?>
<!-- Shows an about_ topic's page (template_.xml) as HTML; each related topic is a link to it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />

  <xsl:template match="/tutorial">
    <html>
      <head>
        <title><xsl:value-of select="normalize-space(text/item[normalize-space(.) != ''][1])" /></title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          h2 { font-size: 11pt; }
        </style>
      </head>
      <body>
        <pre><xsl:for-each select="text/item"><xsl:value-of select="." /><xsl:text>&#10;</xsl:text></xsl:for-each></pre>
        <h2><xsl:value-of select="links/title" /></h2>
        <xsl:for-each select="links/link[normalize-space(topic)]">
          <p><a href="{topic}"><xsl:value-of select="topic" /></a><xsl:text> </xsl:text><xsl:value-of select="description" /></p>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
