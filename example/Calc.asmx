<%@ WebService Language="C#" Class="Calc.Calculator" %>
