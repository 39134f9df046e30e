#!/bin/bash
# Builds reminder and runs the real reminder.exe under Mono on the sample site stubs/site.xml,
# served by the SharePoint stand-in. Prints "N passed, N failed"; exits non-zero on a failure.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
export LANG=C.UTF-8 SHAREPOINT_DATA=stubs/site.xml
passed=0
failed=0

# expect NAME EXIT-CODE OUTPUT-PATTERN ARGUMENTS...: the whole output must match the glob pattern.
expect() {
    local name=$1 code=$2 pattern=$3
    shift 3
    out=$(mono src/bin/Debug/net48/reminder.exe "$@" 2>&1)
    local rc=$?
    if [[ $rc == "$code" && $out == $pattern ]]; then
        passed=$((passed + 1))
        echo "ok: $name"
    else
        failed=$((failed + 1))
        printf 'FAIL: %s (exit %s)\n%s\n' "$name" "$rc" "$out"
    fi
}

expect "-t prints the two overdue open items and their links" 0 'Просрочен Элемент:ID 1 Название: Отчёт
http://portal/Lists/Task%20List/DispForm.aspx\?ID=1
Просрочен Элемент:ID 2 Название: Смета
http://portal/Lists/Task%20List/DispForm.aspx\?ID=2' -u portal -l Задачи -d 5000 -t
expect "a missing -l prints the usage line" 1 "Использование: reminder -u|-uzel 'Узел' -l|-list 'Лист' *" -u portal -d 5000
expect "an unknown site is reported" 1 "Cannot connect to Sharepoint site 'other' - *" -u other -l Задачи -t
expect "an unknown list is reported" 1 "Cannot connect to Sharepoint list 'Нет' - *" -u portal -l Нет -t
expect "an assignee the site lacks is reported" 1 "Cannot find AssignedTo user in item *" -u portal -l Поручения -t

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
