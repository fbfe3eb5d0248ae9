# Lo script che Zalvoro passa a Windows PowerShell (-Command -) per compilare una copia isolata
# di una soluzione TwinCAT con una propria istanza di XAE Shell (TcXaeShell.DTE.17.0).
# La richiesta e' il file JSON indicato da ZALVORO_TWINCAT_REQUEST: {"solution": "<.sln>"}.
# Scrive su stdout un solo oggetto JSON:
#   completed  il build e' arrivato alla fine (BuildState = fatto)
#   verified   l'esito e' confermato dall'elenco degli errori e dalle informazioni del build
#   compiled   nessun progetto fallito e nessun errore
#   failedProjects, errors, warnings, messages[{severity, file, line, project, text}]
# Non attiva configurazioni e non scarica nulla.
$ErrorActionPreference = 'Stop'
$richiesta = Get-Content -Raw -LiteralPath $env:ZALVORO_TWINCAT_REQUEST | ConvertFrom-Json
$solution = [string]$richiesta.solution
$esito = [ordered]@{ completed = $false; verified = $false; compiled = $false; failedProjects = $null; errors = 0; warnings = 0; messages = @(); solution = $solution }
$dte = $null
try {
    $dte = New-Object -ComObject 'TcXaeShell.DTE.17.0'
    $dte.SuppressUI = $true
    $dte.MainWindow.Visible = $false
    $dte.Solution.Open($solution)
    $build = $dte.Solution.SolutionBuild
    $build.Build($true)
    # 3 = vsBuildStateDone
    $esito.completed = ($build.BuildState -eq 3)
    $esito.failedProjects = [int]$build.LastBuildInfo
    $voci = $dte.ToolWindows.ErrorList.ErrorItems
    $messaggi = @()
    for ($i = 1; $i -le $voci.Count; $i++) {
        $v = $voci.Item($i)
        # ErrorLevel: 1 errore, 2 avviso, 4 messaggio
        $gravita = switch ([int]$v.ErrorLevel) { 1 { 'errore' } 2 { 'avviso' } default { 'info' } }
        if ($gravita -eq 'errore') { $esito.errors++ } elseif ($gravita -eq 'avviso') { $esito.warnings++ }
        $messaggi += [ordered]@{ severity = $gravita; file = [string]$v.FileName; line = [int]$v.Line; project = [string]$v.Project; text = [string]$v.Description }
    }
    $esito.messages = $messaggi
    # Confermato solo quando le informazioni del build e l'elenco degli errori dicono la stessa cosa.
    $esito.verified = $esito.completed -and (($esito.failedProjects -eq 0 -and $esito.errors -eq 0) -or ($esito.failedProjects -gt 0 -and $esito.errors -gt 0))
    $esito.compiled = $esito.completed -and $esito.failedProjects -eq 0 -and $esito.errors -eq 0
}
catch {
    $esito.error = $_.Exception.Message
}
finally {
    if ($dte -ne $null) { try { $dte.Quit() } catch { } }
}
$esito | ConvertTo-Json -Depth 5 -Compress
