<?xml version="1.0" encoding="utf-8"?>
<!-- Shows a command's help page (template.xml) as HTML. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />

  <xsl:template match="/tutorial">
    <html>
      <head>
        <title><xsl:value-of select="title" /></title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          h1 { font-size: 14pt; } h2 { font-size: 11pt; margin-top: 16px; } h3 { font-size: 10pt; }
          p { white-space: pre-wrap; margin: 4px 0 4px 16px; }
          pre { background: #eeeeee; padding: 4px; margin-left: 16px; }
          td { padding-right: 16px; }
        </style>
      </head>
      <body>
        <h1><xsl:value-of select="title" /></h1>
        <xsl:apply-templates select="*[header and name() != 'links']" />
        <xsl:apply-templates select="examples/example" />
        <xsl:apply-templates select="links" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="*">
    <h2><xsl:value-of select="header" /></h2>
    <xsl:if test="normalize-space(type)"><p><xsl:value-of select="type" /></p></xsl:if>
    <xsl:for-each select="items/item"><p><xsl:value-of select="." /></p></xsl:for-each>
  </xsl:template>

  <xsl:template match="parameters">
    <h2><xsl:value-of select="header" /></h2>
    <xsl:for-each select="params/param">
      <h3><xsl:value-of select="header" /></h3>
      <xsl:for-each select="description/item"><p><xsl:value-of select="." /></p></xsl:for-each>
      <table>
        <xsl:for-each select="items/row">
          <tr><td><xsl:value-of select="fieldname" /></td><td><xsl:value-of select="fieldinfo" /></td></tr>
        </xsl:for-each>
      </table>
    </xsl:for-each>
  </xsl:template>

  <xsl:template match="example">
    <h3><xsl:value-of select="header" /></h3>
    <xsl:for-each select="code/item"><pre><xsl:value-of select="." /></pre></xsl:for-each>
    <xsl:for-each select="description/item"><p><xsl:value-of select="." /></p></xsl:for-each>
  </xsl:template>

  <xsl:template match="links">
    <h2><xsl:value-of select="header" /></h2>
    <xsl:for-each select="items/link">
      <p>
        <a href="{uri}">
          <xsl:choose>
            <xsl:when test="normalize-space(description)"><xsl:value-of select="description" /></xsl:when>
            <xsl:otherwise><xsl:value-of select="uri" /></xsl:otherwise>
          </xsl:choose>
        </a>
      </p>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
