<%@ WebHandler Language="C#" Class="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.services.SVC_RefreshData" %>
