#!/bin/bash
# Installs and starts the peers that the tests need, then runs them: Debian's aiosmtpd (SMTP, on
# 127.0.0.1:2525, mails kept in /tmp/ewatch-mail), Debian's Redmine (SQLite, 127.0.0.1:3000, project
# 'ewatch' with the REST API on) and the web stand-in of stubs/WebStub (Slack, Teams, Mantis on
# 127.0.0.1:31380). Run as root: apt-get, and the syslog action's port 514.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
debconf-set-selections <<'SEL'
redmine redmine/current-instances string default
redmine redmine/instances/default/dbconfig-install boolean true
redmine redmine/instances/default/database-type select sqlite3
redmine redmine/instances/default/default-language select en
SEL
apt-get install -y -q --no-install-recommends python3-aiosmtpd redmine redmine-sqlite thin curl >/dev/null
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

as_www() { # called in a subshell only: it becomes the command, so that $! is the server's pid
  cd /usr/share/redmine && exec setpriv --reuid=www-data --regid=www-data --init-groups \
     env HOME=/tmp REDMINE_INSTANCE=default RAILS_ENV=production REDMINE_LANG=en "$@"
}
cat > /tmp/ewatch-redmine-init.rb <<'RB'
Setting.rest_api_enabled = '1'
p = Project.find_by(identifier: 'ewatch') || Project.new(name: 'ewatch', identifier: 'ewatch', is_public: true)
p.trackers = Tracker.sorted.to_a if p.trackers.empty?
p.enabled_module_names = p.enabled_module_names | ['issue_tracking']
p.save!
puts "export REDMINE_API_KEY=#{User.find_by_login('admin').api_key}"
puts "export REDMINE_PROJECT_ID=#{p.id}"
puts "export REDMINE_TRACKER_ID=#{p.trackers.sorted.first.id}"
RB
eval "$(as_www bin/rails runner /tmp/ewatch-redmine-init.rb | grep '^export REDMINE_')"
if ! curl -s -o /dev/null http://127.0.0.1:3000/; then
  as_www rackup -s thin -o 127.0.0.1 -p 3000 -E production config.ru >/tmp/ewatch-redmine.log 2>&1 &
  pids+=($!)
fi

rm -rf /tmp/ewatch-mail
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/ewatch-mail &
pids+=($!)

dotnet build stubs/WebStub -v q -nologo
dotnet stubs/WebStub/bin/Debug/net10.0/WebStub.dll 31380 administrator root ewatch >/tmp/ewatch-webstub.log &
pids+=($!)

for i in $(seq 1 120); do curl -s -o /dev/null http://127.0.0.1:3000/ && curl -s -o /dev/null http://127.0.0.1:31380/kept && break; sleep 1; done
dotnet test tests/EWatch.Tests
