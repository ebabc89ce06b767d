// Added before every page of the drawing site: a neutral canvas while the page starts, so the window shows no
// white flash. The rule sits in a cascade layer, so the page's own styles win once they load.
(function () {
    var sheet = new CSSStyleSheet();
    sheet.replaceSync("@layer startup { html { background: #e6e6e6; } }");
    document.adoptedStyleSheets = document.adoptedStyleSheets.concat(sheet);
})();
