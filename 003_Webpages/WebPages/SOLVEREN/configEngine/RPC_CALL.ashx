<%@ WebHandler Language="C#" Class="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.configEngine.RPC_CALL" %>
