<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head>
    <title>Reset my password</title>
</head>
<body>
    <form id="f">
        <label>New password <input type="password" id="pwd" /></label>
        <button type="submit">Reset</button>
    </form>
    <p id="msg"></p>
    <script>
        document.getElementById("f").onsubmit = function (e) {
            e.preventDefault();
            var id = new URLSearchParams(location.search).get("id");
            var body = new URLSearchParams({ code: "user", axn: "resetMyPwd",
                data: JSON.stringify({ reset_id: id, pwd: document.getElementById("pwd").value }) });
            fetch("query.ashx", { method: "POST", body: body })
                .then(function (r) { return r.json(); })
                .then(function (r) { document.getElementById("msg").textContent = r.msg == "ok" ? "Your password has been reset" : r.msg; });
        };
    </script>
</body>
</html>
