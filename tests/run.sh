#!/bin/bash
# Builds reminder and runs the real reminder.exe under Mono on the sample site stubs/site.xml,
# served by the SharePoint stand-in. Prints "N passed, N failed"; exits non-zero on a failure.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
export LANG=C.UTF-8 SHAREPOINT_DATA=stubs/site.xml
passed=0
failed=0

# run ARGUMENTS...: runs reminder, keeping what it prints in out and its exit code in rc.
run() {
    out=$(mono src/bin/Debug/net48/reminder.exe "$@" 2>&1)
    rc=$?
}

# record NAME: counts the check as passed when the test just before it held.
record() {
    if [ $? = 0 ]; then
        passed=$((passed + 1))
        echo "ok: $1"
    else
        failed=$((failed + 1))
        printf 'FAIL: %s (exit %s)\n%s\n' "$1" "$rc" "$out"
    fi
}

run -u portal -l Задачи -d 5000 -t
[[ $rc == 0 && $out == 'Просрочен Элемент:ID 1 Название: Отчёт
http://portal/Lists/Task%20List/DispForm.aspx?ID=1
Просрочен Элемент:ID 2 Название: Смета
http://portal/Lists/Task%20List/DispForm.aspx?ID=2' ]]
record "-t prints the two overdue open items and their links"
secure=$(mktemp)
sed 's|http://portal|https://portal|' stubs/site.xml > "$secure"
SHAREPOINT_DATA=$secure run -u https://portal -l Задачи -d 5000 -t
rm -f "$secure"
[[ $rc == 0 && $out == *'https://portal/Lists/Task%20List/DispForm.aspx?ID=2' ]]
record "an https:// site is opened as given"
run -u portal -d 5000
[[ $rc == 1 && $out == "Использование: reminder -u|-uzel 'Узел' -l|-list 'Лист' "* ]]
record "a missing -l prints the usage line"
run -u other -l Задачи -t
[[ $rc == 1 && $out == "Cannot connect to Sharepoint site 'other' - "* ]]
record "an unknown site is reported"
run -u portal -l Нет -t
[[ $rc == 1 && $out == "Cannot connect to Sharepoint list 'Нет' - "* ]]
record "an unknown list is reported"
run -u portal -l Поручения -t
[[ $rc == 1 && $out == "Cannot find AssignedTo user in item "*'
Просрочен Элемент:ID 2 Название: Приказ
http://portal/Lists/Orders/DispForm.aspx?ID=2' ]]
record "an assignee the site lacks is reported, and the next item still listed"

# Sending mode, through Python's SMTP debugging server on smtp.example (127.0.0.1 in /etc/hosts).
mails=$(mktemp)
python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:25 > "$mails" 2>&1 &
server=$!
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null && break; sleep 0.1; done
run -u portal -l Задачи -d 5000
kill "$server"
# Each message the server printed, as "From -> To: decoded body".
out+=$(python3 - "$mails" <<'PY'
import ast, base64, re, sys
for message in re.findall(r"MESSAGE FOLLOWS -+\n(.*?)\n-+ END MESSAGE", open(sys.argv[1]).read(), re.S):
    lines = [ast.literal_eval(line).decode() for line in message.splitlines()]
    headers = dict(line.split(": ", 1) for line in lines[:lines.index("")])
    body = base64.b64decode("".join(lines[lines.index("") + 1:])).decode()
    print(headers["From"], "->", headers["To"] + ":", body)
PY
)
rm -f "$mails"
[[ $rc == 0 && $out == 'spsadmin@mail.example -> ivanov@mail.example: <a href=http://portal/Lists/Task%20List/DispForm.aspx?ID=1>Ссылка на элемент</a>
spsadmin@mail.example -> ivanov@mail.example, petrov@mail.example: <a href=http://portal/Lists/Task%20List/DispForm.aspx?ID=2>Ссылка на элемент</a>' ]]
record "sending mode mails each overdue item's link to its assignees"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
